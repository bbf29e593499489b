/*
 * Builds the three switch cards of the Pluto 6 autoplay section on the George settings page: the
 * nudge-trick method, collecting the bank only at zero credit, and pausing the other stations
 * during a feature. Each card takes its starting state from context.Settings, and its handler
 * writes the new value back and then calls context.ApplyAutoplayDriver. Pluto6AutoplayOptions.From
 * reads these same three settings when it builds the autoplay options, so the cards and the
 * options share one store.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Collections.Generic;

namespace Sellaren.WinUI;

/// <summary>
/// The Pluto 6 autoplay section of the <c>George</c> settings page: how the
/// automatic player plays the machine.
/// </summary>
internal static class Pluto6AutoplaySection
{
    /// <summary>The section's cards.</summary>
    public static IReadOnlyList<BoardSettingsCard> Create(
        CabinetAutoplaySectionContext context) =>
    [
        new BoardSettingsCard(BoardSettingsCards.Switch(
                BoardSettingsCards.Glyph(0xE945),
                "Use the nudge-trick method (experimental)",
                "Autoplay normally buys a whole nudge line itself, pressing every reel the win needs. This plays the offer the way a nudge trick is played by hand: it nudges ONE reel and then leaves the offer alone, because the machine spends what is left of an unanswered offer itself and pairs the best two symbols it can reach, which finishes the win. It also walks away from a target the machine would override for a higher symbol, and when no win is reachable it spends the nudges leaving the reels set up for the next go rather than on a pair that pays nothing. It is experimental because which reel the machine leaves has not been measured yet, so it can lose offers the ordinary method would have won. Off plays exactly as before.",
                context.Settings.NudgeTrickMethod,
                on =>
                {
                    // Stored under the same name that Pluto6AutoplayOptions.From copies into the
                    // NudgeTrickMethod option.
                    context.Settings.NudgeTrickMethod = on;
                    // The assignment comes first, so anything this call reads from
                    // context.Settings already holds the new value; reversing the two lines would
                    // apply the old choice.
                    context.ApplyAutoplayDriver();
                }),
            "Use the nudge-trick method",
            "autoplay george nudge trick method hand back experimental jackpot setup pluto"),
        new BoardSettingsCard(BoardSettingsCards.Switch(
                BoardSettingsCards.Glyph(0xE8C7),
                "Collect the bank only once credits run out",
                "Adds a zero-credit gate to the existing quiet-cabinet collect. Off keeps the current fifteen-second quiet period; on lets banked wins fund continued play first.",
                context.Settings.CollectBankOnlyAtZeroCredit,
                on =>
                {
                    // Pluto6AutoplayOptions.From passes this flag through unchanged as
                    // CollectBankOnlyAtZeroCredit.
                    context.Settings.CollectBankOnlyAtZeroCredit = on;
                    // Same order as the other cards: store the value, then apply, so the autoplay
                    // driver can see the new gate.
                    context.ApplyAutoplayDriver();
                }),
            "Collect the bank only once credits run out",
            "autoplay george collect cancel bank credit zero quiet pluto"),
        new BoardSettingsCard(BoardSettingsCards.Switch(
                BoardSettingsCards.Glyph(0xE768),
                "Pause the other players during a feature",
                "What the people standing at a linked cabinet do: they stop playing their own machines and watch the top box. Every station waits for the feature's whole length, read from the master board's own feature state, because the feature rests its reels mid-way for longer than watching them can tell apart from finished. No effect on a machine with one board, whose reels are its main game and turn on every spin.",
                context.Settings.PauseAutoplayDuringTopFeature,
                on =>
                {
                    // Pluto6AutoplayOptions.From maps this setting to its PauseDuringTopFeature
                    // option.
                    context.Settings.PauseAutoplayDuringTopFeature = on;
                    // Apply follows the store, as in the other two handlers, so any later read of
                    // the settings returns the new pause choice.
                    context.ApplyAutoplayDriver();
                }),
            "Pause the other players during a feature",
            "autoplay george pause yield feature top box station peer linked double decker pluto"),
    ];
}
