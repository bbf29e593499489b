using Sellaren.Core.Buttons;

namespace Sellaren.Layout.Boards.Igts2000;

/// <summary>
/// The panel's conventional channels for a hand-written profile: the coin credit, the spin button, and a button's
/// channel.
/// </summary>
public static class Igts2000Panel
{
    /// <summary>One pulse on a configured coin input's channel credits this many pence.</summary>
    public const int CoinPence = 25;

    /// <summary>The game's own spin button's channel.</summary>
    public const int SpinInput = 70;

    /// <summary>This button's channel, when it has one.</summary>
    public static int? Input(ButtonElement button)
    {
        ArgumentNullException.ThrowIfNull(button);
        // Refuses channels from 120 on and 112, the same channels BindButton strips or treats as a
        // coin.
        if (button.Input is { } text)
        {
            // NumberStyles.None takes plain digits only: no sign, spaces or hex.
            return int.TryParse(text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var number)
                && number < 120 && number != 112
                ? number
                : null;
        }

        // With no input text, only the core Spin button has a channel.
        return Input(button.Button);
    }

    /// <summary>This core button's channel, when it has one.</summary>
    public static int? Input(CabinetButton button) => button == CabinetButton.Spin ? SpinInput : null;

    /// <summary>A coin's label: its pence followed by "c".</summary>
    public static string CoinLabel(int pence) => pence.ToString(System.Globalization.CultureInfo.InvariantCulture) + "c";
}
