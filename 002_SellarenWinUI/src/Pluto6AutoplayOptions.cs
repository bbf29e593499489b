using System;
using System.Collections.Generic;

namespace Sellaren.WinUI;

/// <summary>
/// The George (autoplay) settings, built from the persisted settings.
/// </summary>
/// <param name="StopAfterGames">Stop once this many games have been played, or
/// <see langword="null"/> for no limit.</param>
/// <param name="StopAtDriftPence">Stop once drift has grown by at least this
/// many pence, or <see langword="null"/> for no limit.</param>
/// <param name="CollectBankOnlyAtZeroCredit">Don't collect the bank until
/// the machine's credit has run out.</param>
/// <param name="NudgeTrickMethod">Nudge one reel of an offer and leave the
/// rest of it to the machine, the way a nudge trick is played.</param>
/// <param name="PauseDuringTopFeature">Hold the session while the master
/// board's own feature state says a feature is running, so the other
/// stations stop their autoplay for the feature's whole length. No effect on
/// a single-board machine, whose reels are its main game.</param>
/// <param name="OffStations">Stations whose automatic play is off.</param>
internal readonly record struct Pluto6AutoplayOptions(
    int? StopAfterGames,
    long? StopAtDriftPence,
    bool CollectBankOnlyAtZeroCredit,
    bool NudgeTrickMethod,
    bool PauseDuringTopFeature,
    IReadOnlyList<int> OffStations)
{
    /// <summary>Build the options from the persisted settings.</summary>
    public static Pluto6AutoplayOptions From(EditorSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A limit applies only when its switch is on and its value is above zero; otherwise it is
        // null, meaning no limit. Drift is held in pence: 5 pounds becomes 500. The 100L makes the
        // product a long.
        return new Pluto6AutoplayOptions(
            settings.StopAutoplayAfterGames && settings.AutoplayGameLimit > 0
                ? settings.AutoplayGameLimit
                : null,
            settings.StopGeorgeAtDrift && settings.GeorgeDriftStopPounds > 0
                ? settings.GeorgeDriftStopPounds * 100L
                : null,
            settings.CollectBankOnlyAtZeroCredit,
            settings.NudgeTrickMethod,
            settings.PauseAutoplayDuringTopFeature,
            settings.StationsWithAutoplayOff());
    }
}
