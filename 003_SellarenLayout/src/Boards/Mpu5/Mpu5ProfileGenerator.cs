using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Sellaren.Core.Boards.Mpu5;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu5;

/// <summary>
/// From a device-imported layout: an Mpu5 configuration the harness can start. What the import
/// gives beyond the program: DIPs, keys, SEC meters, reels and the layout's PIC, hopper and
/// DUART settings. The hopper's coin value is the known-ROM table's, otherwise £1 (100).
/// </summary>
public static class Mpu5ProfileGenerator
{
    /// <summary>
    /// A .gam Stake of 0..6 is already the key; anything else, including the -1 for a missing
    /// entry, gives key 0.
    /// </summary>
    public static int StakeKeyOf(int gamStake) => gamStake is >= 0 and < 7 ? gamStake : 0;

    /// <summary>The key for each .gam Jackpot value.</summary>
    public static readonly IReadOnlyList<int> JackpotKeys = [8, 6, 5, 7, 9, 10, 12, 13, 1, 2, 3, 4, 11, 14];
    /// <summary>
    /// Example: Jackpot 5 picks JackpotKeys[5], key 10; values outside 0..13 give key 0.
    /// </summary>
    public static int JackpotKeyOf(int gamJackpot) => gamJackpot is >= 0 and < 14 ? JackpotKeys[gamJackpot] : 0;

    /// <summary>
    /// Example: Percentage 6 gives key 7; values outside 0..14 give key 0.
    /// </summary>
    public static int PercentageKeyOf(int gamPercentage) => gamPercentage is >= 0 and < 15 ? gamPercentage + 1 : 0;

    /// <param name="gamText">the imported .gam's Key=Value(#Value) section, or null with no .gam</param>
    public static Mpu5Profile Generate(IReadOnlyList<byte[]> programRom, string? gamText) => Generate(programRom, gamText, null);

    /// <param name="sections">the imported layout's sections: the PIC ID (71), hopper type (28),
    /// PIC type (70), SEC fitment (30) and DUART channel B device (117)</param>
    public static Mpu5Profile Generate(IReadOnlyList<byte[]> programRom, string? gamText, FmlSections? sections)
    {
        ArgumentNullException.ThrowIfNull(programRom);
        var provenance = new List<string>();
        var image = Mpu5Rom.BuildImage(programRom);
        var pic = Mpu5RomTags.FindPicId(image);
        // a text section 71 may name the PIC too; the program's tag table wins where both exist
        var picFromLayout = sections?.Get(71);
        // The layout's PIC ID counts only when its first four bytes are all printable ASCII
        // (0x20..0x7E).
        var layoutPicId = picFromLayout != null && picFromLayout.Length >= 4 &&
            picFromLayout.AsSpan(0, 4).IndexOfAnyExceptInRange((byte)0x20, (byte)0x7E) < 0
            ? Encoding.ASCII.GetString(picFromLayout, 0, 4) : null;
        if (pic == null && layoutPicId != null)
        {
            pic = layoutPicId;
            provenance.Add(
                $"PIC ID \"{pic}\" from the layout (section 71); none in the program's tag table");
        }
        else
        {
            provenance.Add(pic == null
                ? "no PIC ID in the program's tag table or the layout: the PIC answers with zeros"
                : $"PIC ID \"{pic}\" from the program's tag table (tag $1902/$437C9120)" +
                    (layoutPicId != null && layoutPicId != pic
                        ? $"; the layout's section 71 says \"{layoutPicId}\""
                        : string.Empty));
        }

        // PIC type: section 70; without it, a program with the MFME PIC code resident in ROM
        // gets PIC type 1
        var picType = sections?.Int(28) ?? 0;
        // This value (section 70) becomes the profile's PicType, while picType above (section 28)
        // becomes HopperType.
        var hopperId = sections?.Int(70) ?? 0;
        var hopperSource = sections?.Int(70) is null ? "section 70 absent" : "section 70";
        // PIC type 1 is inferred only when section 70 is absent or 0 and the program carries the
        // MFME PIC code.
        if (hopperId == 0 && Mpu5RomTags.HasMfmePicCode(image))
        {
            hopperId = 1;
            hopperSource += ", the program's PIC code found";
        }
        var channelBDevice = sections?.Int(117) ?? 0;
        provenance.Add(sections is null
            ? $"no layout sections: hopper type 0 (Compact), PIC type {hopperId} ({hopperSource}), ccTalk on DUART channel B"
            : $"hopper type {picType} (layout section 28{(sections.Int(28) is null ? ", absent" : string.Empty)}), " +
                $"PIC type {hopperId} ({hopperSource}), DUART channel B device " +
                $"{channelBDevice}{(channelBDevice == 0 ? " (ccTalk)" : string.Empty)} (section 117{(sections.Int(117) is null ? ", absent" : string.Empty)})");

        GamFile? gam = gamText is null ? null : GamFile.Parse(gamText);
        // With a .gam, a missing Stake, Jackpot or Percentage reads as -1, so its key becomes 0
        // rather than the no-.gam default.
        var stakeKey = StakeKeyOf(Key(gam, "Stake", gam is null ? 3 : -1));
        var jackpotKey = JackpotKeyOf(Key(gam, "Jackpot", gam is null ? 5 : -1));
        var percentageKey = PercentageKeyOf(Key(gam, "Percentage", gam is null ? 6 : -1));
        provenance.Add(gam is null
            ? "no .gam: Addams Family's £25 keys (Stake 3, Jackpot 5, Percentage 6)"
            : $"keys {stakeKey}/{jackpotKey}/{percentageKey} from the .gam's Stake, Jackpot and Percentage " +
                "as MFME v20.1's .gam parser maps them (stake, jackpot table, percentage + 1)");

        var reels = 0;
        int? setPercent = null;
        if (gam is not null)
        {
            foreach (var reel in gam.Values("REEL"))
            {
                var fields = reel.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // the reel number comes first; the highest one is the reel count
                if (fields.Length > 0 && int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                    reels = Math.Max(reels, number);
            }

            if (int.TryParse(gam.Value("SetPercent"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent))
                setPercent = percent;
        }

        // SEC: fitted when the .gam names SEC meters; otherwise the layout's fitment
        // (section 30) decides, fitted with no counters
        var secMeters = gam is not null ? SecMeters(gam) : null;
        // An empty list means a SEC meter is fitted with no counters; null means electromechanical
        // meters.
        if (secMeters is null && sections?.Int(30) is int sec and not 0)
        {
            secMeters = [];
            provenance.Add("SEC meter fitted by the layout (section 30), no counters in the .gam");
        }
        else
        {
            provenance.Add(secMeters is null
                ? "no SEC meter in the .gam: electromechanical meters"
                : $"SEC meter fitted with the .gam's {secMeters.Count} counters");
        }

        var sha1 = Mpu5Profile.Sha1(programRom);
        // The lookup happens before the profile is built so the table's alpha setting and autoplay
        // map are used.
        var knownRom = Mpu5KnownRoms.Find(sha1); // before the defaults: the table's alpha setting applies
        if (knownRom is not null)
            provenance.Add(
                $"known program: {knownRom.Name} (alpha {(knownRom.AlphaPosition0Leftmost ? "forwards" : "reversed")}" +
                $"{(knownRom.Autoplay is null ? string.Empty : ", autoplay map")}; mpu5-autoplay.md)");
        else
            provenance.Add("program not in the known-ROM table: no autoplay map");

        var profile = new Mpu5Profile
        {
            ProgramRomSha1 = sha1,
            ProgramRomFiles = programRom.Count,
            PicCode = pic,
            AlphaPosition0Leftmost = knownRom?.AlphaPosition0Leftmost ?? true,
            Reels = reels,
            StakeKey = stakeKey,
            JackpotKey = jackpotKey,
            PercentageKey = percentageKey,
            Dip1 = ParseDip(Dip(gam, "1")),
            Dip2 = ParseDip(Dip(gam, "2")),
            HopperCoinPence = knownRom?.HopperCoinPence ?? 100,
            HopperType = picType,
            PicType = hopperId,
            ChannelBDevice = channelBDevice,
            StartInput = knownRom?.Autoplay?.Start ?? 32, // switch 32
            Autoplay = knownRom?.AutoplayFor(stakeKey),
            SecMeters = secMeters,
            SetPercent = setPercent,
            Provenance = string.Join("; ", provenance) + "; Start is switch 32 (Mux5 byte 4 bit 0) on the layouts read"
        };

        // a known ROM keeps the table's alpha setting; otherwise the probe's value - what the
        // program itself shows - decides, forwards by default
        if (knownRom is not null)
            return profile;
        // The probe runs only for programs not in the known-ROM table; a null result falls back to
        // forwards.
        var forwards = Mpu5AlphaProbe.SendsForwards(profile.ToConfiguration(programRom, null));
        var alphaNote = forwards switch
        {
            true => "alpha forwards: the program's first messages read forwards",
            false => "alpha reversed: the program's first messages read backwards (\"TESER\")",
            null => "alpha forwards by default: the Mux5 display showed nothing telling in 4 s"
        };
        return profile with
        {
            AlphaPosition0Leftmost = forwards ?? true,
            Provenance = $"{profile.Provenance}; {alphaNote}"
        };
    }

    /// <summary>The SEC meter lines: "SEC1".."SEC31", each "Title" stepsPerCredit. Fitment is
    /// the .gam naming any; null when it names none.</summary>
    internal static IReadOnlyList<Mpu5SecMeterProfile>? SecMeters(GamFile gam)
    {
        // Every slot gets a meter, so gaps between named SEC lines become empty meters with 0
        // steps.
        var meters = new Mpu5SecMeterProfile[31];
        var fitted = -1;
        for (var i = 1; i <= 31; i++)
        {
            var line = gam.Value("SEC" + i.ToString(CultureInfo.InvariantCulture));
            if (line is null)
            {
                meters[i - 1] = new Mpu5SecMeterProfile(string.Empty, 0);
                continue;
            }
            var open = line.IndexOf('"', StringComparison.Ordinal);
            var close = open < 0 ? -1 : line.IndexOf('"', open + 1);
            // The title is the text between the first two quotes; without a closing quote it is
            // empty.
            var title = close > open ? line[(open + 1)..close] : string.Empty;
            // A steps value that does not parse leaves 0. Without quotes, the whole line is read
            // as the step count.
            uint.TryParse(close > 0 ? line[(close + 1)..].Trim() : line.Trim(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var steps);
            meters[i - 1] = new Mpu5SecMeterProfile(title, steps);
            fitted = i - 1;
        }
        // The list stops at the last named meter. Example: SEC1 and SEC3 give three meters, the
        // second empty.
        return fitted < 0 ? null : meters.Take(fitted + 1).ToArray();
    }

    internal static int Key(GamFile? gam, string key, int fallback) =>
        int.TryParse(gam?.Value(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    internal static string? Dip(GamFile? gam, string bank) =>
        gam?.Values("DIP")
            .Select(v => v.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length == 2 && p[0] == bank)
            .Select(p => p[1])
            .FirstOrDefault();

    internal static int ParseDip(string? bits)
    {
        if (bits is null)
            return 0;
        var value = 0;
        var text = bits.Trim();
        // Character i sets bit i, so the leftmost character is bit 0. Example: "10000001" gives
        // 0x81. Only the first 8 characters count, and anything but '1' is a 0 bit.
        for (var i = 0; i < text.Length && i < 8; i++)
            if (text[i] == '1')
                value |= 1 << i;
        return value;
    }
}
