using System;
using System.Collections.Generic;
using System.Linq;
using Sellaren.Core.Boards.Mpu4;
using Sellaren.Core.Money;
using Sellaren.Layout.Boards.Mpu4;

namespace Sellaren.Cabinet.Boards.Mpu4;

/// <summary>
/// Coin and money values of the MPU4 for the cabinet: the coin pattern of each coin of the fitted mech, and the
/// credit and bank cells of the machine's autoplay profile.
/// </summary>
public sealed class Mpu4CabinetMoney
{
    private readonly IReadOnlyList<Mpu4CoinPattern> _coins;
    private readonly Mpu4AutoplayMap? _map;

    public Mpu4CabinetMoney(Mpu4Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Patterns are resolved once, when this object is built, from the profile's mech.
        _coins = Mpu4CoinMechs.Patterns(profile.CoinMech);
        // Null when the profile has no autoplay, which makes Read return two nulls.
        _map = profile.Autoplay?.ToMap();
    }

    /// <summary>The mech's pence values in pattern order.</summary>
    public IEnumerable<int> CoinsPence => _coins.Select(c => c.Pence);

    /// <summary>The pence carried for an operator denomination, or <c>null</c> when the set's mech has no input for it.</summary>
    public int? Value(CoinDenomination coin) =>
        _coins.Any(c => c.Denomination == coin) ? Mpu4Panel.Pence(coin) : null;

    /// <summary>Credit and bank as the profile's ram cells decode them, or <c>null</c>s unmapped.</summary>
    public (int? Credit, int? Bank) Read(ReadOnlySpan<byte> ram) => _map is { } map
        ? (Mpu4RamCell.Sum(map.Credit, ram), Mpu4RamCell.Sum(map.Bank, ram))
        : (null, null);
}
