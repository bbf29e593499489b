using Sellaren.Core.Devices.CoinMechs;

namespace Sellaren.Core.Chips.CcTalk;

/// <summary>
/// A ccTalk coin mech: a coin offered by its channel code is accepted unless
/// the board has inhibited the mech or the channel has no value.
/// </summary>
public sealed class CcTalkCoinMech(CcTalkCoinMechConfiguration configuration, IReadOnlyDictionary<int, int> penceByCode)
    : CcTalkDevice(configuration.Address, configuration.Manufacturer, 0, configuration.DesKey), ICoinAcceptor
{
    /// <summary>The mech as fitted.</summary>
    public CcTalkCoinMechConfiguration Configuration { get; } = configuration;

    /// <inheritdoc/>
    public event Action<int>? CoinAccepted;

    /// <summary>Whether the board has inhibited the mech.</summary>
    public bool Inhibited { get; set; }

    /// <summary>The cycle count the last coin arrived at.</summary>
    public long LastCoinCycles { get; private set; }

    /// <summary>Offers a coin by channel code at a CPU cycle count; false when it is returned.</summary>
    public bool InsertCoin(int code, long cycles)
    {
        if (Inhibited || !penceByCode.TryGetValue(code, out var pence) || pence <= 0)
        {
            return false;
        }
        LastCoinCycles = cycles;
        CoinAccepted?.Invoke(pence);
        return true;
    }
}
