/*
 * Builds the four George autoplay cards for the Settings page, each bound to one field of
 * context.Settings. Each card's initial state is read from the settings when Create runs. Each
 * card's callback writes the new value into the settings first and then calls
 * context.ApplyAutoplayDriver, so the driver is re-applied with the setting already updated. The
 * play-profile card converts between the stored string and a combo index using the PlayStyles
 * array.
 */
namespace Sellaren.WinUI;

/// <summary>
/// The Settings page's George section, as BoardSettingsCard models. George
/// is the house autoplayer; these four cards set how he plays, when he
/// collects the bank, whether he pauses for another station's feature and
/// whether the hopper keeps paying while he drives.
/// </summary>
internal static class GeorgeAutoplaySection
{
    /// <summary>
    /// Returns a new list on every call.
    /// </summary>
    public static IReadOnlyList<BoardSettingsCard> Create(
        CabinetAutoplaySectionContext context)
        => [
            new BoardSettingsCard(
                BoardSettingsCards.Choice(
                    BoardSettingsCards.Glyph(0xE77B),
                    "George's play profile",
                    "Best strategy: George plays like a competent player - nudges to the best "
                        + "reachable win, holds winning pairs and triples. Reject wins: he "
                        + "deliberately refuses every player-assisted win - nudges are wasted on a "
                        + "losing line, a hold offer gets two mismatched reels held, and a showing "
                        + "three-of-a-kind is spun away. Direct roll-in wins still pay and are "
                        + "collected. Use with the spin limit to recreate the 10,000-spin "
                        + "compensator experiment. The RTP drift stop is suspended while Reject "
                        + "wins is selected (the drift is the point of the experiment).",
                    PlayStyles,
                    context.Settings.GeorgePlayStyle == "RejectWins" ? 1 : 0,
                    index =>
                    {
                        // Any index other than 1 stores BestStrategy. The initial index is 1 only
                        // for the exact string RejectWins, so any other stored value shows as Best
                        // strategy and is saved as BestStrategy on the next change. For example,
                        // choosing index 1 stores RejectWins, which maps back to index 1 when the
                        // cards are rebuilt.
                        context.Settings.GeorgePlayStyle = index == 1
                            ? "RejectWins"
                            : "BestStrategy";
                        // Runs after the write so the driver is applied with the play style just
                        // chosen.
                        context.ApplyAutoplayDriver();
                    }),
                "George's play profile",
                "george autoplay play profile style best strategy reject wins refuse experiment compensator"),
            new BoardSettingsCard(BoardSettingsCards.Switch(
                    BoardSettingsCards.Glyph(0xE8B4),
                    "George collects the bank as soon as credits run out",
                    "On: the moment the credit meter hits zero George presses Collect until the "
                        + "bank is empty, then inserts the next coin. Off: he lets the bank ride, "
                        + "feeding coins until the machine calls a halt at its bank limit (refusing "
                        + "a coin or refusing to start another game), and only collects then.",
                    context.Settings.GeorgeCollectAtZeroCredit,
                    on =>
                    {
                        // Stored before re-applying the driver, as with every card in this list.
                        context.Settings.GeorgeCollectAtZeroCredit = on;
                        // The driver is re-applied on every toggle, including switching back to
                        // the value it already had.
                        context.ApplyAutoplayDriver();
                    }),
                "George collects the bank at zero credits",
                "george autoplay collect bank credits zero"),
            new BoardSettingsCard(BoardSettingsCards.Switch(
                    BoardSettingsCards.Glyph(0xE769),
                    "Pause George's other players during a feature",
                    "On: in a multi-station club, when one player wins the top-box feature, "
                        + "George lets his other players finish their current game and then waits, "
                        + "resuming play once the feature is over. Off: George keeps every station "
                        + "playing straight through another station's feature. Only relevant when "
                        + "George is driving more than one station.",
                    context.Settings.GeorgeYieldToPeerFeature,
                    on =>
                    {
                        // The setting is written regardless of how many stations George is
                        // driving, even though the description limits its effect to multi-station
                        // play.
                        context.Settings.GeorgeYieldToPeerFeature = on;
                        // Same write-then-apply order as the other cards.
                        context.ApplyAutoplayDriver();
                    }),
                "Pause George's other players during a feature",
                "george autoplay pause yield feature top-box osr club multi-station peer"),
            new BoardSettingsCard(BoardSettingsCards.Switch(
                    BoardSettingsCards.Glyph(0xE945),
                    "Keep the hopper paying while George plays",
                    "On: while George is driving, the hopper keeps paying even if its float runs "
                        + "dry, so a long unattended run is never halted by the machine's HP "
                        + "(hopper-empty) alarm. Off: George is subject to the alarm just like a "
                        + "player. A human at the controls always sees the realistic alarm either "
                        + "way, and the developer Simulate Low Cash override still forces it even "
                        + "under George. Only relevant while Emulate hopper levels is on.",
                    context.Settings.GeorgeKeepsHopperFilled,
                    on =>
                    {
                        // Stored even when hopper emulation is off, so the choice is in place when
                        // emulation is turned back on.
                        context.Settings.GeorgeKeepsHopperFilled = on;
                        // Applying the driver after the write lets it pick up the new hopper
                        // behaviour.
                        context.ApplyAutoplayDriver();
                    }),
                "Keep the hopper paying while George plays",
                "george autoplay hopper hp alarm float unattended")];

    // The Play style combo's items, index-aligned with the setting values:
    // index 0 = BestStrategy, index 1 = RejectWins.
    private static readonly string[] PlayStyles = ["Best strategy", "Reject wins"];
}
