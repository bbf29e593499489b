using System.Globalization;
using Sellaren.Layout.Boards.Mpu5;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu4;

/// <summary>
/// Derives an MPU4 profile from a program ROM, its characteriser and its .gam, and reads what the
/// 6809 program itself shows: whether it drives the sampled-sound card and which reel pairs it
/// writes. Provenance lists where each fact came from.
/// </summary>
public static class Mpu4ProfileGenerator
{
    /// <summary>The sampled-sound card's PIA data registers.</summary>
    private static readonly int[] SoundCardPia = [0x0882, 0x0883];

    /// <summary>The reel drives' PIA data registers: reels 1 and 2, then reels 3 and 4.</summary>
    private static readonly int[] FirstReelPair = [0x0D02], SecondReelPair = [0x0E00];

    /// <summary>The 6809's stores with an extended (16-bit) address: STA, STB, STD, STX/STY, STU/STS and CLR.</summary>
    private static readonly byte[] ExtendedStores = [0xB7, 0xF7, 0xFD, 0xBF, 0xFF, 0x7F];

    /// <summary>The most a 6809 addresses without paging.</summary>
    private const int UnpagedBytes = 0x10000;

    /// <param name="program">the program ROM as the board maps it</param>
    /// <param name="characteriser">the set's .chr, its call and answer pairs, or null</param>
    /// <param name="gam">the set's .gam text, or a synthesised one for a bare image</param>
    /// <param name="layoutCharacteriser">the characteriser the layout's head carries, used where there is no .chr</param>
    /// <param name="layoutReelRecords">the layout's reel records, counted where the .gam names no reels</param>
    public static Mpu4Profile Generate(byte[] program, byte[]? characteriser, string? gam,
        byte[]? layoutCharacteriser = null, int layoutReelRecords = 0)
    {
        ArgumentNullException.ThrowIfNull(program);
        var notes = new List<string>();
        var set = gam is null ? null : GamFile.Parse(gam);

        var positions = set?.ReelPositions ?? new Dictionary<int, int>();
        var reels = positions.Count > 0 ? Math.Min(6, positions.Keys.Max() + 1)
            : layoutReelRecords > 0 ? Math.Min(6, layoutReelRecords) : 4;
        notes.Add(positions.Count > 0 ? $"{reels} reels from the .gam's REEL lines"
            : layoutReelRecords > 0 ? $"{reels} reels from the layout's reel records" : "no reels named: four reels");

        // The keys are the .gam's own values; ApplySwitches keeps the bits each bank has room for.
        var stake = Math.Max(0, Mpu5ProfileGenerator.Key(set, "Stake", 0));
        var jackpot = Math.Max(0, Mpu5ProfileGenerator.Key(set, "Jackpot", 0));
        var percentage = Math.Max(0, Mpu5ProfileGenerator.Key(set, "Percentage", 0));
        if (set is not null)
            notes.Add(string.Create(CultureInfo.InvariantCulture,
                $"stake {stake}, jackpot {jackpot}, percentage {percentage} and DIPs from the .gam"));

        var recipe = characteriser ?? layoutCharacteriser;
        notes.Add(characteriser is not null ? "characteriser from the set's .chr"
            : layoutCharacteriser is not null ? "characteriser from the layout's head" : "no characteriser");
        var sampled = set?.Sounds.Count > 0;
        if (sampled) notes.Add("sampled-sound card fitted: the .gam names a sound ROM");
        var paged = program.Length > UnpagedBytes;
        if (paged) notes.Add(string.Create(CultureInfo.InvariantCulture, $"extended paging: the program is {program.Length} bytes"));

        return new Mpu4Profile
        {
            ProgramRomSha1 = Mpu4Profile.Sha1(program),
            Characteriser = recipe is { Length: > 0 } ? new Mpu4CharacteriserProfile { Recipe = Mpu4Profile.ToHex(recipe) } : null,
            Reels = reels,
            ExtendedPaging = paged,
            SampledSound = sampled,
            DataLogger = Mpu5ProfileGenerator.Key(set, "Protocol", 0) == 1,
            StakeKey = stake,
            JackpotKey = jackpot,
            PercentageKey = percentage,
            Dip1 = Mpu5ProfileGenerator.ParseDip(Mpu5ProfileGenerator.Dip(set, "1")),
            Dip2 = Mpu5ProfileGenerator.ParseDip(Mpu5ProfileGenerator.Dip(set, "2")),
            Provenance = string.Join("; ", notes),
        };
    }

    /// <summary>The profile with what the set's layout head and records give: the reel index windows, the AUX invert mask, the lamp extender and the reel multiplexing.</summary>
    public static Mpu4Profile WithLayout(Mpu4Profile profile, Mpu4SetFiles files)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(files);
        if (files.LayoutReelWindows.Count == 0 && files.LayoutAuxInvert == 0 && files.LayoutLampExtender == 0 && files.LayoutReelMux == 0)
            return profile;
        return profile with
        {
            ReelWindows = files.LayoutReelWindows.Count > 0 ? files.LayoutReelWindows : profile.ReelWindows,
            AuxInvert = files.LayoutAuxInvert,
            LampExtender = files.LayoutLampExtender,
            ReelMux = files.LayoutReelMux,
            Provenance = $"{profile.Provenance}; reel windows, AUX invert, lamp extender and reel multiplexing from the layout",
        };
    }

    /// <summary>Whether the program stores to the sampled-sound card's PIA (<c>$0882</c> or <c>$0883</c>).</summary>
    public static bool DrivesSoundCard(byte[] program) => StoresTo(program, SoundCardPia);

    /// <summary>Whether the program writes the first reel pair's drive (reels 1 and 2) and the second's (reels 3 and 4).</summary>
    public static (bool First, bool Second) ReelWriters(byte[] program)
        => (StoresTo(program, FirstReelPair), StoresTo(program, SecondReelPair));

    /// <summary>Whether the program holds a 6809 extended store to any of <paramref name="addresses"/>.</summary>
    private static bool StoresTo(byte[] program, int[] addresses)
    {
        ArgumentNullException.ThrowIfNull(program);
        for (var i = 0; i + 2 < program.Length; i++)
        {
            if (Array.IndexOf(ExtendedStores, program[i]) >= 0 && Array.IndexOf(addresses, program[i + 1] << 8 | program[i + 2]) >= 0)
                return true;
        }
        return false;
    }
}
