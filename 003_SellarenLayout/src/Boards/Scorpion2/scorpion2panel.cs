using System.Linq;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.Scorpion2;

public static class Scorpion2Panel
{
    /// <summary>
    /// These must equal the Input of the test, refill and door rows in ServiceButtons.
    /// </summary>
    public const int TestInput = 72;
    public const int RefillInput = 26;
    public const int DoorInput = 25;

    /// Resolves a panel button's matrix input: its own Binding when it carries one, else the panel table's input for the button's Button value.
    public static bool TryGetInput(ButtonElement button, out int input)
    {
        ArgumentNullException.ThrowIfNull(button);
        // A button that carries a binding never falls back to the table, even when the binding is
        // rejected.
        if (button.Input is {} binding)
        {
            // NumberStyles.None accepts digits only, so a sign, a space or a separator fails to
            // parse and gives -1.
            input = int.TryParse(binding, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : -1;
            // Input is strobe * 8 + switch. The check allows 0 to 95 (strobes 0 to 11) with the
            // switch at most 4, and refuses the percentage-pad strobes and 73 to 76. For example,
            // 83 (strobe 10) fails and 72 passes. On false, input keeps the parsed number.
            return input is >= 0 and < 96 && input % 8 <= 4 && !KeyStrobes.Contains(input / 8) && input is not (>= 73 and <= 76);
        }
        return TryGetInput(button.Button, out input);
    }

    /// Resolves a <see cref="CabinetButton"/> to the panel table's matrix input (PlayerButtons and ServiceButtons merged on Button).
    /// Returns false for a button with no panel row.
    public static bool TryGetInput(CabinetButton button, out int input)
    {
        // PlayerButtons are searched first, so a button listed in both lists resolves to its
        // player row.
        var panelButton = PlayerButtons.Concat(ServiceButtons).FirstOrDefault(b => b.Button == button);
        input = panelButton?.Input ?? -1;
        return panelButton is not null;
    }

    /// The denomination's pence value, or null for a denomination with none.
    public static int? Pence(CoinDenomination coin) => coin switch
    {
        CoinDenomination.TenPence => 10,
        CoinDenomination.TwentyPence => 20,
        CoinDenomination.FiftyPence => 50,
        CoinDenomination.Pound => 100,
        _ => null,
    };

    /// The denomination for a pence value, or null for a value with none.
    public static CoinDenomination? Denomination(int pence) => pence switch
    {
        10 => CoinDenomination.TenPence,
        20 => CoinDenomination.TwentyPence,
        50 => CoinDenomination.FiftyPence,
        100 => CoinDenomination.Pound,
        _ => null,
    };

    /// The label for a pence value: whole pounds spell "£n"; pence stay "50p"/"10p".
    public static string CoinLabel(int pence) => pence >= 100 && pence % 100 is 0 ? FormattableString.Invariant($"£{pence / 100}") : FormattableString.Invariant($"{pence}p");

    /// The strobes of the percentage pad's keys.
    public static IReadOnlySet<int> KeyStrobes { get; } = new HashSet<int> { 10, 11 };

    /// <summary>
    /// Scorpion2KnownRamMaps uses these Input numbers for Start, Holds, Other and Collect.
    /// Renumbering a row detaches those autoplay settings.
    /// </summary>
    public static IReadOnlyList<Scorpion2PanelButton> PlayerButtons { get; } =
    [
        new Scorpion2PanelButton("cancel", "CANCEL", 8, CabinetButton.Cancel, 66),
        new Scorpion2PanelButton("hold1", "HOLD 1", 9, CabinetButton.Hold1, 90),
        new Scorpion2PanelButton("hold2", "HOLD 2 / HI", 10, CabinetButton.Hold2, 88),
        new Scorpion2PanelButton("hold3", "HOLD 3 / LO", 11, CabinetButton.Hold3, 67),
        new Scorpion2PanelButton("collect", "COLLECT", 12, CabinetButton.Collect, 86),
        new Scorpion2PanelButton("exchange", "EXCHANGE", 16, CabinetButton.Exchange, 69),
        new Scorpion2PanelButton("start", "START", 18, CabinetButton.Start, 32),
    ];

    public static IReadOnlyList<Scorpion2PanelButton> ServiceButtons { get; } =
    [
        new Scorpion2PanelButton("test", "TEST", 72, CabinetButton.Test, 116),
        new Scorpion2PanelButton("refill", "REFILL", 26, CabinetButton.Refill, 117, Latched: true),
        new Scorpion2PanelButton("door", "DOOR", 25, CabinetButton.Door, 118, Latched: true),
    ];
}

public sealed record Scorpion2PanelButton(string Id, string Caption, int Input, CabinetButton Button, int Key, bool Latched = false);
