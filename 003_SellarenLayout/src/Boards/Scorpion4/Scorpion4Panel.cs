using System.Globalization;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.Scorpion4;

/// <summary>
/// The Scorpion 4 service controls: the refill and door switches with their
/// relays, the coin inputs and the coin labels.
/// </summary>
public static class Scorpion4Panel
{
    /// <summary>
    /// The service strip: id, label, input and relay of each button.
    /// </summary>
    public static IReadOnlyList<(string Id, string Label, int Input, int Relay)> ServiceButtons { get; } =
    [
        ("refill", "REFILL", 106, 117),
        ("cashdoor", "CASH DOOR", 131, 118),
        ("servicedoor", "SERVICE DOOR", 130, 119),
    ];

    /// <summary>
    /// The refill and door switches (106, 129–131), which latch.
    /// </summary>
    public static IReadOnlySet<int> LatchedInputs { get; } = new HashSet<int> { 106, 129, 130, 131 };

    /// <summary>
    /// These repeat the numbers written into ServiceButtons and LatchedInputs. Changing a constant
    /// here does not change those tables. DoorLockInput (129) latches but has no service button.
    /// </summary>
    public const int RefillInput = 106;
    public const int DoorLockInput = 129;
    public const int ServiceDoorInput = 130;
    public const int CashDoorInput = 131;

    /// <summary>The input a machine pays in on by default.</summary>
    public const int DefaultStartInput = 17;

    /// <summary>
    /// Pence for a coin the tubes handle (5p, 10p, 20p, 50p, £1, £2), or null
    /// for any other coin.
    /// </summary>
    public static int? Pence(CoinDenomination coin) => coin switch
    {
        CoinDenomination.FivePence => 5,
        CoinDenomination.TenPence => 10,
        CoinDenomination.TwentyPence => 20,
        CoinDenomination.FiftyPence => 50,
        CoinDenomination.Pound => 100,
        CoinDenomination.TwoPounds => 200,
        _ => null,
    };

    /// <summary>The coin a pence value is entered as.</summary>
    public static CoinDenomination? Denomination(int pence) => pence switch
    {
        5 => CoinDenomination.FivePence,
        10 => CoinDenomination.TenPence,
        20 => CoinDenomination.TwentyPence,
        50 => CoinDenomination.FiftyPence,
        100 => CoinDenomination.Pound,
        200 => CoinDenomination.TwoPounds,
        _ => null,
    };

    /// <summary>"£1" for whole pounds, else pence such as "50p".</summary>
    public static string CoinLabel(int pence) =>
        pence >= 100 && pence % 100 == 0
            ? $"\u00a3{pence / 100}"
            : pence.ToString(CultureInfo.InvariantCulture) + "p";
}
