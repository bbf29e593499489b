/*
 * Builds the three cards of the Pluto 6 settings page: a percentage card for the cabinet's master
 * volume, a switch that chooses the engine that runs the board, and a read-only note on the
 * hopper. Both editable cards follow one pattern. They read their starting value from
 * context.Settings, write the new value back, and then call context.ApplyBoardSettings. The note
 * has no handler, so it changes no setting.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Sellaren.WinUI;

/// <summary>
/// The Pluto 6 profile's settings page: the cabinet's master volume, the
/// engine that runs the board, and a note on the hopper.
/// </summary>
internal static class Pluto6SettingsPage
{
    /// <summary>The page's cards.</summary>
    public static IReadOnlyList<BoardSettingsCard> Create(
        CabinetSettingsPageContext context) =>
    [
        // This sets the cabinet's master amplifier; the board's own volume
        // register is left alone.
        new BoardSettingsCard(BoardSettingsCards.Percentage(
                string.Empty,
                "Master volume",
                "The cabinet's amplifier: scales the whole mix on its way to the speakers, both the board's sound and the machine's own. The board's own volume register is left alone. Sound plays only while the machine runs at the board clock, so it stays silent during boot, Turbo and Pause.",
                context.Settings.MasterVolume,
                level =>
                {
                    // The level from the percentage card is stored as it comes, with no clamping
                    // here, before the apply call passes it on.
                    context.Settings.MasterVolume = level;
                    // Runs after the store so the applied settings include the new level.
                    context.ApplyBoardSettings();
                }),
            "Master volume",
            "volume level loudness amplifier master mix sound"),
        new BoardSettingsCard(BoardSettingsCards.Switch(
                "\uE945",
                "Use the recompiler engine",
                "On by default. The recompiler translates runs of the board's instructions into native code once and reuses the translation, which roughly triples the speed and keeps a cabinet of several boards at full speed on an older PC. Turned off, SELLAREN decodes every instruction each time the board runs it: slower, but the reference engine, and anything the recompiler does differently is a fault in the recompiler. A change takes effect at the next power cycle.",
                string.Equals(context.Settings.EngineChoice, "recompiler", System.StringComparison.OrdinalIgnoreCase),
                on =>
                {
                    // The engine is kept as a name, not a flag. The switch shows on only when the
                    // stored name equals "recompiler" ignoring case, so "interpreter" or any
                    // unrecognised name shows as off. Toggling always writes one of the two known
                    // names.
                    context.Settings.EngineChoice = on
                        ? "recompiler"
                        : "interpreter";
                    // Set to true on both branches, recording that EngineChoice was set through
                    // this switch.
                    context.Settings.EngineChoiceConfigured = true;
                    // The card's own description says the new engine takes effect only at the next
                    // power cycle, so this call stores the choice but the running board keeps its
                    // current engine until then.
                    context.ApplyBoardSettings();
                }),
            "Use the recompiler engine",
            "recompiler engine jit native speed performance interpreter coldfire default"),
        new BoardSettingsCard(BoardSettingsCards.Note(
                "\uE946",
                "The hopper has no level",
                "SELLAREN models the hopper as a payout device that pays when the board tells it to, and nothing more. The machine's coin float is not in the CompactFlash dump, so a level would be invented rather than emulated, and this emulator does not invent hardware. There is no token hopper either: the reference machine pays in coin and never had one. There is no coin diverter, so nothing routes a coin between the cash box and a tube."),
            "The hopper has no level",
            "hopper level float tube empty hp alarm token diverter divert cashbox emulate"),
    ];
}
