using System.Globalization;
using Sellaren.Layout.Boards.Mpu5;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Astra;

/// <summary>
/// Derives an Astra profile from a programme ROM, its .gam and, where the game's own layout was
/// read, that layout's surface gear: the keys, DIPs, reels and SEC meters the .gam gives, the FPGA,
/// I/O, hopper and reel optos the layout names, and what the known-ROM tables add. Provenance
/// lists where each came from.
/// </summary>
public static class AstraProfileGenerator
{
    /// <param name="programRom">the joined programme image (<see cref="AstraRom.Build"/>)</param>
    /// <param name="gamText">the set's .gam, or a synthesised one for a bare image</param>
    /// <param name="options">the game's own layout gear, or null where none was read</param>
    public static AstraProfile Generate(byte[] programRom, string? gamText, AstraLayoutOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(programRom);
        var notes = new List<string>();
        var gam = gamText is null ? null : GamFile.Parse(gamText);
        var sha1 = AstraProfile.Sha1(programRom);

        var positions = gam?.ReelPositions ?? new Dictionary<int, int>();
        var reels = positions.Count == 0 ? 4 : Math.Min(6, positions.Keys.Max() + 1);
        notes.Add(positions.Count == 0 ? "no REEL lines in the .gam: four reels" : $"{reels} reels from the .gam's REEL lines");
        var secMeters = gam is null ? null : Mpu5ProfileGenerator.SecMeters(gam);

        var profile = new AstraProfile
        {
            ProgramRomSha1 = sha1,
            Reels = reels,
            ReelPositions = positions.Count == 0 ? null : [.. Enumerable.Range(0, reels).Select(i => positions.GetValueOrDefault(i))],
            StakeKey = Mpu5ProfileGenerator.StakeKeyOf(Mpu5ProfileGenerator.Key(gam, "Stake", -1)),
            JackpotKey = Mpu5ProfileGenerator.JackpotKeyOf(Mpu5ProfileGenerator.Key(gam, "Jackpot", -1)),
            PercentageKey = Mpu5ProfileGenerator.PercentageKeyOf(Mpu5ProfileGenerator.Key(gam, "Percentage", -1)),
            Dip1 = Mpu5ProfileGenerator.ParseDip(Mpu5ProfileGenerator.Dip(gam, "1")),
            Dip2 = Mpu5ProfileGenerator.ParseDip(Mpu5ProfileGenerator.Dip(gam, "2")),
            SecMeters = secMeters?.Select(m => new AstraSecMeterProfile(m.Label, m.Value)).ToArray(),
            DataLogger = Mpu5ProfileGenerator.Key(gam, "Protocol", -1) == 1,
            SetPercent = int.TryParse(gam?.Value("SetPercent"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent) ? percent : null,
            BootFromSavedRam = AstraKnownRoms.BootsFromSavedRam(sha1),
        };
        if (gam is not null)
            notes.Add($"keys {profile.StakeKey}/{profile.JackpotKey}/{profile.PercentageKey} and DIPs from the .gam's Stake, Jackpot, Percentage and DIP lines");
        notes.Add(secMeters is null ? "no SEC meter in the .gam" : $"SEC meter fitted with the .gam's {secMeters.Count} counters");

        if (options is not null)
        {
            profile = profile with
            {
                FpgaType = options.FpgaType,
                IoType = options.IoType,
                HopperType = options.HopperType,
                IdDetect = options.IdDetect,
                Reel56Optos = options.Reel56Optos,
                ReelOptos = options.ReelOptos is { Count: > 0 } optos ? optos : profile.ReelOptos,
            };
            profile = profile.WithSwitchesClosed(options.DoorSwitches.Concat(options.SavedClosedSwitches));
            notes.Add($"FPGA {options.FpgaType}, I/O {options.IoType}, hopper {options.HopperType} and reel optos from the game's layout"
                + (options.DoorSwitches.Count + options.SavedClosedSwitches.Count > 0 ? ", with its door and saved-closed switches closed" : string.Empty));
        }

        if (AstraKnownRoms.Find(sha1) is { } known)
        {
            profile = profile with
            {
                FpgaType = known.FpgaType,
                IoType = known.IoType,
                HopperType = known.HopperType,
                Switches = known.Switches,
                StartInput = known.StartInput ?? profile.StartInput,
                Reels = known.OptoTypes.Count,
                ReelOptos = [.. known.OptoTypes.Select((type, reel) => OptoOf(reel, type))],
            };
            notes.Add($"known programme: {known.Name} (FPGA, I/O, switches, opto types from the known-ROM table)");
        }

        if (AstraKnownRamMaps.Find(sha1) is { } autoplay)
        {
            profile = profile with { Autoplay = autoplay, StartInput = profile.StartInput ?? autoplay.Start };
            notes.Add("autoplay RAM map from the known RAM maps");
        }
        if (profile.BootFromSavedRam)
            notes.Add("boots from its saved RAM (known-ROM table)");

        profile = profile with { Provenance = string.Join("; ", notes) };
        return AstraKnownRoms.SingleLineCoins(sha1) is { } coins ? WithSingleLineCoins(profile, coins) : profile;
    }

    /// <summary>The profile with a known single-line programme's coins: one line per coin, none coded.</summary>
    public static AstraProfile WithSingleLineCoins(AstraProfile profile, IReadOnlyList<AstraCoinProfile> coins)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(coins);
        return profile with
        {
            Coins = coins,
            CodedCoins = false,
            Provenance = $"{profile.Provenance}; single-line coins from the known-ROM table: "
                + string.Join(", ", coins.Select(c => string.Create(CultureInfo.InvariantCulture, $"{c.Pence}p on line mask {c.Lines}"))),
        };
    }

    /// <summary>A reel's opto of the given type, with the window that type uses.</summary>
    private static FmlReelOptoProfile OptoOf(int reel, int type)
    {
        var (start, end) = FmlReelOptoProfile.Windows(type);
        return new FmlReelOptoProfile { Reel = reel, OptoType = type, IndexStart = start, IndexEnd = end };
    }
}
