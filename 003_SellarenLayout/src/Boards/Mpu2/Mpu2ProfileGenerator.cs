using System.Buffers.Binary;
using System.Linq;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu2;

/// <summary>
/// Turns a game set into a profile.
/// </summary>
public static class Mpu2ProfileGenerator
{
    /// <summary>Section 89: which triac the lamp relay is on, counted from 1.</summary>
    public const uint LampRelaySection = 0x59;

    /// <summary>Section 101: 0 for MFME's motor reels.</summary>
    public const uint ReelTypeSection = 0x65;

    /// <summary>
    /// Section 160: fourteen records of 16 bytes, one per triac meter.
    /// </summary>
    public const uint TriacMeterSection = 0xA0;

    /// <summary>Builds a profile from a program ROM set and its .gam text, when there is one.
    /// The .gam's REEL lines say how many reels it uses (at most three) and where they start.
    /// Without REEL lines, all three reel drives are fitted.</summary>
    public static Mpu2Profile Generate(IReadOnlyList<byte[]> programRoms, string? gam)
    {
        ArgumentNullException.ThrowIfNull(programRoms);

        var provenance = new List<string>();
        var reelCount = 0;
        var positions = new SortedDictionary<int, int>();
        int? setPercent = null;

        if (gam is not null)
        {
            foreach (var raw in gam.Split('\n'))
            {
                // Trim also strips the '\r' of CRLF lines. Fields split on spaces only, and runs
                // of spaces collapse.
                var parts = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A bare "REEL" or "SetPercent" with no value is skipped.
                if (parts.Length < 2)
                {
                    continue;
                }
                switch (parts[0])
                {
                    case "REEL" when int.TryParse(parts[1],
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var reelIndex):
                    {
                        // The reel count is the highest index seen, not how many REEL lines there
                        // are. "REEL 3" alone gives three reels. Index 0 or below never raises it.
                        reelCount = Math.Max(reelCount, reelIndex);
                        if (parts.Length >= 3 && int.TryParse(parts[2],
                                System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out var reelStop)
                            && reelIndex >= 1)
                        {
                            // Kept 0-based, and a repeated index keeps its last stop. "REEL 2 17"
                            // sets positions[1] = 17.
                            positions[reelIndex - 1] = reelStop;
                        }
                        break;
                    }
                    case "SetPercent"
                        when int.TryParse(parts[1],
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var percent):
                        setPercent = percent;
                        break;
                }
            }
        }

        if (reelCount == 0)
        {
            reelCount = 3;
            provenance.Add("no REEL lines in the .gam: all three reel drives fitted");
        }
        else
        {
            // Positions recorded for reels above 3 drop out, because ReelPositions only ranges
            // over the first reelCount reels.
            reelCount = Math.Min(reelCount, 3);
            provenance.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{reelCount} reels from the .gam's REEL lines"));
        }

        if (positions.Count > 0)
        {
            provenance.Add("reels start where the .gam's REEL lines left them");
        }

        provenance.Add("lamp relay on triac 2, MFME's default");
        // Written into every profile, even when the layout's section 89 later puts the lamp relay
        // elsewhere; that later note is appended after this one.
        provenance.Add("coins 10p on $2000 CB1 and 50p on $2004 CB1, as Fruitopoly's IRQ handler counts them");
        // The hash covers every program file. It keys the autoplay lookup and is stored on the
        // profile.
        var sha1 = Mpu2Profile.Sha1(programRoms);
        var autoplay = Mpu2KnownRamMaps.Find(sha1);
        provenance.Add(autoplay is null
            ? "no autoplay map known for this ROM"
            : "autoplay map from Mpu2KnownRamMaps");

        // StartInput is -1 when no autoplay map is known. ProgramFileLengths is null for a single
        // image. Reels without a REEL stop start at 0: "REEL 1 5" and "REEL 3 9" give [5, 0, 9].
        return new Mpu2Profile
        {
            ProgramRomSha1 = sha1,
            Autoplay = autoplay,
            StartInput = autoplay?.Start ?? -1,
            SlidePence = autoplay?.SlidePence,
            ProgramFileLengths = programRoms.Count > 1
                ? programRoms.Select(f => f.Length).ToArray() : null,
            Reels = reelCount,
            ReelPositions = positions.Count == 0
                ? null : Enumerable.Range(0, reelCount)
                    .Select(r => positions.GetValueOrDefault(r)).ToArray(),
            Coins = StandardCoins,
            SetPercent = setPercent,
            Provenance = string.Join("; ", provenance),
        };
    }

    /// <summary>
    /// Applies the decoded layout's own settings - lamp relay, reel optos and triac
    /// meters - where it has them.
    /// </summary>
    public static Mpu2Profile WithLayout(Mpu2Profile profile, byte[]? decoded)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (decoded is null)
        {
            return profile;
        }

        var sections = FmlSections.Read(decoded);
        var provenance = new List<string>();

        var lampRelay = profile.LampRelayTriac;
        if (sections.Int(LampRelaySection) is { } relaySetting)
        {
            // The layout counts from 1 and the profile from 0, so a setting of 3 puts the relay on
            // triac 2.
            lampRelay = relaySetting - 1;
            provenance.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"lamp relay on triac {lampRelay}, the layout's setting ({relaySetting}, counted from 1)"));
        }

        // MFME's motor reels (section 101 = 0) are not modelled; stepper reels stay fitted.
        if (sections.Int(ReelTypeSection) is { } reelType && reelType == 0)
        {
            provenance.Add("the layout sets MFME's motor reels (section 101 = 0), " +
                "which the board does not model; stepper reels fitted");
        }

        // Records are read from where the numbered sections end.
        var records = FmlStreamReader.Read(decoded, sections.End, [], null,
            new Dictionary<(int, int), int>());
        var reelOptos = FmlReelOptoProfile.FromRecords(records, profile.Reels);
        Mpu2ReelProfile[]? reelPositions = null;
        if (reelOptos.Count > 0)
        {
            // Built only when at least one reel has an opto record. Otherwise ReelOptos becomes
            // null even if the profile had one.
            reelPositions = Enumerable.Range(0, profile.Reels)
                .Select(i =>
                {
                    var opto = reelOptos.FirstOrDefault(o => o.Reel == i);
                    // A reel the layout gives no opto for gets the fixed default 6, 8, 96, not
                    // inverted.
                    return opto is null
                        ? new Mpu2ReelProfile(6, 8, 96, false)
                        : new Mpu2ReelProfile(opto.IndexStart, opto.IndexEnd,
                            opto.Steps, opto.Inverted);
                })
                .ToArray();
            provenance.Add("reel optos from the layout: " +
                string.Join(", ", reelOptos.Select(o => o.Describe())));
        }

        var triacMeters = TriacMeters(sections.Get(TriacMeterSection));
        if (triacMeters.Count > 0)
        {
            provenance.Add("meters from the layout's section 160: " +
                string.Join(", ", triacMeters.Select(m => m.Describe())));
        }

        // Empty provenance entries are dropped, so a profile with none gets no leading "; ".
        return profile with
        {
            LampRelayTriac = lampRelay,
            ReelOptos = reelPositions,
            TriacMeters = triacMeters.Count > 0 ? triacMeters : null,
            Provenance = string.Join("; ", new[] { profile.Provenance }
                .Concat(provenance)
                .Where(n => !string.IsNullOrEmpty(n))),
        };
    }

    /// <summary>Section 160's triac meter records: up to fourteen 16 byte records, with
    /// two little endian readings at offsets 8 and 12 of each.</summary>
    public static IReadOnlyList<Mpu2TriacMeter> TriacMeters(byte[]? section)
    {
        var meters = new List<Mpu2TriacMeter>();
        if (section is not null)
        {
            // Only whole records are read, and at most fourteen. A 40 byte section yields records
            // 0 and 1, and its trailing 8 bytes are ignored. Both reads at +8 and +12 stay inside
            // the record.
            for (var n = 0; n < 14 && (n + 1) * 16 <= section.Length; n++)
            {
                var offset = n * 16;
                var start = BinaryPrimitives.ReadInt32LittleEndian(section.AsSpan(offset + 8));
                var last = BinaryPrimitives.ReadInt32LittleEndian(section.AsSpan(offset + 12));
                // A record with no positive reading is a meter this game leaves out.
                if (start > 0 || last > 0)
                {
                    // n stays the meter's number, so left-out records leave gaps. A negative
                    // reading beside a positive one is clamped to 0.
                    meters.Add(new Mpu2TriacMeter(n, Math.Max(0, start), Math.Max(0, last)));
                }
            }
        }
        return meters;
    }

    /// <summary>10p on CB line 1, 50p on $2004 CB1 - the two Fruitopoly's IRQ handler counts.</summary>
    public static IReadOnlyList<Mpu2CoinProfile> StandardCoins { get; } =
        [new(1, 10), new(3, 50)];
}
