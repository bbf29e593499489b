using System.Globalization;
using Sellaren.Layout.Boards.Mpu5;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Scorpion5;

/// <summary>
/// Derives a Scorpion 5 profile from a set's program files, its .gam and its layout's parameter
/// sections: the keys, DIPs, reels and SEC meters the .gam gives, the security and ticket-sound
/// keys the program carries, the ccTalk peripherals the layout names, and what the known-ROM table
/// adds. Provenance lists where each came from.
/// </summary>
public static class Scorpion5ProfileGenerator
{
    /// <summary>The Start switch when nothing names another.</summary>
    public const int DefaultStartInput = 18;

    /// <param name="programRom">the program files, in the order the set gives them</param>
    /// <param name="gamText">the set's .gam, or a synthesised one for a bare image</param>
    /// <param name="sections">the layout's parameter sections, or null without a layout</param>
    public static Scorpion5Profile Generate(IReadOnlyList<byte[]> programRom, string? gamText, FmlSections? sections = null)
    {
        ArgumentNullException.ThrowIfNull(programRom);
        return Generate(programRom, Scorpion5Rom.BuildImage(programRom), gamText, sections);
    }

    /// <param name="programRom">the program files, in the order the set gives them</param>
    /// <param name="image">the files joined as the board runs them (<see cref="Scorpion5Rom.BuildImage"/>
    /// or the caller's own image)</param>
    /// <param name="gamText">the set's .gam, or a synthesised one for a bare image</param>
    /// <param name="sections">the layout's parameter sections, or null without a layout</param>
    public static Scorpion5Profile Generate(IReadOnlyList<byte[]> programRom, byte[] image, string? gamText, FmlSections? sections)
    {
        ArgumentNullException.ThrowIfNull(programRom);
        ArgumentNullException.ThrowIfNull(image);
        var notes = new List<string>();
        var gam = gamText is null ? null : GamFile.Parse(gamText);

        // The keys as the MPU5 reader takes them: a missing line gives key 0.
        var stakeKey = Mpu5ProfileGenerator.StakeKeyOf(Mpu5ProfileGenerator.Key(gam, "Stake", -1));
        var jackpotKey = Mpu5ProfileGenerator.JackpotKeyOf(Mpu5ProfileGenerator.Key(gam, "Jackpot", -1));
        var percentageKey = Mpu5ProfileGenerator.PercentageKeyOf(Mpu5ProfileGenerator.Key(gam, "Percentage", -1));
        var dip1 = Mpu5ProfileGenerator.ParseDip(Mpu5ProfileGenerator.Dip(gam, "1"));
        var dip2 = Mpu5ProfileGenerator.ParseDip(Mpu5ProfileGenerator.Dip(gam, "2"));
        if (gam is not null)
            notes.Add(string.Create(CultureInfo.InvariantCulture,
                $"keys {stakeKey}/{jackpotKey}/{percentageKey} and DIPs from the .gam's Stake, Jackpot, Percentage and DIP lines"));

        // The reel count is the highest REEL number, at most eight.
        var positions = gam?.ReelPositions ?? new Dictionary<int, int>();
        var reels = Math.Min(8, positions.Count == 0 ? 0 : positions.Keys.Max() + 1);
        notes.Add(reels == 0 ? "no REEL lines in the .gam: no reels" : $"{reels} reels from the .gam's REEL lines");

        var secMeters = gam is null ? null : Mpu5ProfileGenerator.SecMeters(gam);
        notes.Add(secMeters is null ? "no SEC meter in the .gam" : $"SEC meter fitted with the .gam's {secMeters.Count} counters");
        var dataLogger = Mpu5ProfileGenerator.Key(gam, "Protocol", -1) == 1;
        int? setPercent = int.TryParse(gam?.Value("SetPercent"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent) ? percent : null;

        string? securityKey = null;
        if (Scorpion5SecurityKeyFinder.Find(image) is { } key)
        {
            securityKey = Convert.ToHexString(key.Key);
            notes.Add(string.Create(CultureInfo.InvariantCulture,
                $"security key: entry 0 of the program's key table at ${key.TableAddress:X6} ({key.Count} keys)"));
        }
        else
        {
            notes.Add("no security key table found in the program");
        }
        var waspKey = Scorpion5WaspKeyFinder.Find(image) is { } wasp ? Convert.ToHexString(wasp) : null;
        notes.Add(waspKey is null ? "no ticket-sound key in the program" : "ticket-sound key from the program's BET record");

        var profile = new Scorpion5Profile
        {
            ProgramRomSha1 = Mpu5Profile.Sha1(programRom),
            ProgramFileLengths = programRom.Count > 1 ? [.. programRom.Select(f => f.Length)] : null,
            SecurityKey = securityKey,
            WaspKey = waspKey,
            StakeKey = stakeKey,
            JackpotKey = jackpotKey,
            PercentageKey = percentageKey,
            Dip1 = dip1,
            Dip2 = dip2,
            Reels = reels,
            ReelPositions = positions.Count == 0 ? null : [.. Enumerable.Range(0, reels).Select(i => positions.GetValueOrDefault(i))],
            SecMeters = secMeters,
            DataLogger = dataLogger,
            SetPercent = setPercent,
            StartInput = DefaultStartInput,
        };

        if (sections is not null)
        {
            profile = WithLayoutOptions(profile, Scorpion5LayoutOptions.FromSections(sections));
            notes.Add("LED mode, alpha, coin set, D&A and ccTalk peripherals from the layout's parameter sections where it has them");
        }

        if (Scorpion5KnownRoms.Find(profile.ProgramRomSha1) is { } known)
        {
            profile = profile with
            {
                Switches = known.Switches ?? profile.Switches,
                Dip1 = known.Dip1 ?? profile.Dip1,
                Autoplay = known.Autoplay,
                StartInput = known.Autoplay?.Start ?? profile.StartInput,
            };
            notes.Add($"known program: {known.Name}" + (known.Dip1Reason is { } reason ? $" (DIP 1: {reason})" : string.Empty)
                + (known.Autoplay is null ? string.Empty : ", autoplay map"));
        }
        else
        {
            notes.Add(string.Create(CultureInfo.InvariantCulture, $"program not in the known-ROM table: no autoplay map, Start on switch {DefaultStartInput}"));
        }
        return profile with { Provenance = string.Join("; ", notes) };
    }

    /// <summary>The profile with what the layout's parameter sections say; an absent section keeps the profile's value.</summary>
    private static Scorpion5Profile WithLayoutOptions(Scorpion5Profile profile, Scorpion5LayoutOptions options) => profile with
    {
        LedMode = options.LedMode ?? profile.LedMode,
        S5Alpha = options.S5Alpha ?? profile.S5Alpha,
        CoinSet = options.CoinSet ?? profile.CoinSet,
        CoinMechDes = options.CoinMechDes ?? profile.CoinMechDes,
        NoteValidatorDes = options.NoteValidatorDes ?? profile.NoteValidatorDes,
        Hopper1Des = options.Hopper1Des ?? profile.Hopper1Des,
        Hopper2Des = options.Hopper2Des ?? profile.Hopper2Des,
        // A section that names no model means no hopper there.
        Hopper1Type = options.Hopper1Type is { } h1 ? Scorpion5LayoutOptions.HopperModel(h1) : profile.Hopper1Type,
        Hopper2Type = options.Hopper2Type is { } h2 ? Scorpion5LayoutOptions.HopperModel(h2) : profile.Hopper2Type,
        NoteValidatorType = options.NoteValidatorType ?? profile.NoteValidatorType,
    };
}
