/*
 * Builds a one-card list whose switch shows and sets EmulateHopperLevels in the settings.
 */
namespace Sellaren.WinUI;

/// <summary>
/// The Settings page's Hoppers section, as BoardSettingsCard models - the
/// hopper-level emulation switch.
/// </summary>
internal static class HopperSettingsPage
{
    /// <summary>
    /// The switch's initial state is the setting's value at the time Create runs.
    /// </summary>
    public static IReadOnlyList<BoardSettingsCard> Create(CabinetSettingsPageContext context)
        => [new BoardSettingsCard(BoardSettingsCards.Switch(
                    "\uE945",
                    "Emulate hopper levels",
                    "Model the live hopper float so an empty hopper raises the machine's HP alarm, "
                        + "just like the real cabinet. Turn off to make the hopper always pay.",
                    context.Settings.EmulateHopperLevels,
                    on =>
                    {
                        // The value is written first so ApplyEmulateHopperLevels reads the new
                        // setting.
                        context.Settings.EmulateHopperLevels = on;
                        context.ApplyEmulateHopperLevels();
                    }),
                "Emulate hopper levels",
                "hopper float hp alarm empty emulate payout machine")];
}
