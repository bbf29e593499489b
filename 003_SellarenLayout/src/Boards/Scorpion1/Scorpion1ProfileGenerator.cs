namespace Sellaren.Layout.Boards.Scorpion1;

/// <summary>Turns a Scorpion 1 game set into a draft profile.</summary>
public static class Scorpion1ProfileGenerator
{
    /// <summary>
    /// Builds a profile from a program ROM set and its .gam text. A known program takes its RAM
    /// map and switch preset; the .gam's REEL lines say how many reels it uses (four where it has
    /// none).
    /// </summary>
    public static Scorpion1Profile Generate(IReadOnlyList<byte[]> programRoms, string? gam)
    {
        ArgumentNullException.ThrowIfNull(programRoms);
        var provenance = new List<string>();
        var sha1 = Scorpion1Profile.Sha1(programRoms);

        var reels = 0;
        foreach (var raw in (gam ?? string.Empty).Split('\n'))
        {
            var parts = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The reel count is the highest REEL index the .gam names.
            if (parts.Length >= 2 && parts[0] == "REEL"
                && int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var index))
                reels = Math.Max(reels, index);
        }
        if (reels == 0)
        {
            reels = 4;
            provenance.Add("no REEL lines in the .gam: four reels fitted");
        }
        else
        {
            provenance.Add($"{reels} reels from the .gam's REEL lines");
        }

        var known = Scorpion1KnownRamMaps.Find(sha1);
        if (known is not null) provenance.Add("RAM map of " + known.Name);
        var switches = Scorpion1KnownRamMaps.FindSwitches(sha1, out var coinStrobe, out var why);
        if (why is not null) provenance.Add(why);

        return new Scorpion1Profile
        {
            ProgramRomSha1 = sha1,
            // A single file keeps no lengths, so its hash is taken over the whole image.
            ProgramFileLengths = programRoms.Count > 1 ? [.. programRoms.Select(r => r.Length)] : null,
            Reels = Math.Min(reels, 6),
            Switches = switches ?? known?.Switches ?? Scorpion1KnownRamMaps.DefaultSwitches,
            CoinStrobe = switches is null ? 3 : coinStrobe,
            StartInput = known?.Autoplay.Start ?? Scorpion1KnownRamMaps.DefaultStartInput,
            Autoplay = known?.Autoplay,
            Provenance = string.Join("; ", provenance),
        };
    }
}
