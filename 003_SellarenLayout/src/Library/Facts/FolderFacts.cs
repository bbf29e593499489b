using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Sellaren.Layout.Library.Facts;

/// <summary>Machine facts a folder's own name carries: the title, the jackpot band, the
/// stake, whether the game is Deluxe, Classic or Club, the mark number and a foreign-language
/// region.</summary>
public sealed partial record FolderFacts(
    string? Title = null,
    int? JackpotPence = null,
    string? JackpotLabel = null,
    int? StakePence = null,
    bool IsDx = false,
    bool IsClassic = false,
    bool IsClub = false,
    int? Mark = null,
    string? Region = null)
{
    /// <summary>Parses a bare folder name as a one-segment stack whose only segment is the
    /// machine folder. A <c>null</c> name throws.</summary>
    public static FolderFacts Parse(string? folder) => Parse([folder ?? throw new ArgumentNullException(nameof(folder))], 0);

    /// <summary>Parses the folder-name <i>stack</i> at and below <paramref name="machineIndex"/>
    /// — the machine folder and every folder nested beneath it. An index outside the stack
    /// parses to empty facts.
    ///
    /// <para>Jackpot takes the highest band in the stack; Stake, Mark and Region take the first
    /// segment that declares one, starting at the machine folder; IsDx, IsClassic and IsClub are
    /// any-of. The title is read from the machine folder only.</para>
    /// </summary>
    public static FolderFacts Parse(IReadOnlyList<string> segments, int machineIndex)
    {
        ArgumentNullException.ThrowIfNull(segments);
        if (machineIndex < 0 || machineIndex >= segments.Count)
        {
            return new FolderFacts();
        }

        int? jackpot = null; string? label = null;
        int? stake = null, mark = null;
        bool dx = false, classic = false, club = false;
        string? region = null;
        for (var i = machineIndex; i < segments.Count; i++)
        {
            var name = segments[i];
            if (NameTokens.Jackpot(name) is var j && j is { } band)
            {
                // Strict greater-than keeps the earliest segment's label when two segments carry
                // the same band, and the label only ever changes together with the jackpot.
                if (jackpot is null || band.Pence > jackpot.Value) { jackpot = band.Pence; label = band.Label; }
            }

            if (stake is null)
            {
                // A segment without a stake leaves this null, so deeper segments still get a turn.
                stake = NameTokens.Stake(name);
            }

            dx |= NameTokens.IsDx(name);
            classic |= NameTokens.IsClassic(name);
            club |= NameTokens.IsClub(name);
            if (mark is null && MarkToken().Match(name) is { Success: true } mk)
            {
                // The pattern allows at most two digits, so this parse cannot overflow: "mk3"
                // gives 3 and "Mk 12" gives 12.
                mark = int.Parse(mk.Groups["n"].Value, CultureInfo.InvariantCulture);
            }

            if (region is null && RegionToken().Match(name) is { Success: true } rg)
            {
                // The region keeps the casing written in the folder, so "(dutch)" and "(Dutch)"
                // give different strings.
                region = rg.Groups["r"].Value;
            }
        }

        // The drift amount is blanked before stripping so its pound figure never lands in the
        // title; a title that strips to nothing is stored as null.
        var title = NameTokens.StripToTitle(Drift().Replace(segments[machineIndex], " "));
        return new FolderFacts(
            title.Length == 0 ? null : title, jackpot, label, stake, dx, classic, club, mark, region);
    }

    // A numeric mark such as "Mk 2" or "mk3".
    [GeneratedRegex(@"\bmk\s?(?<n>\d{1,2})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MarkToken();

    // A bracketed foreign-language variant such as "(Dutch)" or "[German]".
    [GeneratedRegex(@"[(\[](?<r>dutch|german|spanish|french|belgian|danish|swedish|italian)[)\]]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RegionToken();

    // A pound amount followed by "drift" ("£1 Drift") is blanked out of the title.
    [GeneratedRegex(@"£\s?\d+(?:\.\d{2})?\s?drift\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Drift();
}
