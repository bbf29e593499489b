/*
 * Holds the board settings for one Impact capture, read from and written to JSON, and turns them
 * into an emulator configuration. Parse and ToJson share the same serializer options, so a written
 * profile reads back unchanged. ToConfiguration first checks the program image's SHA-1 against the
 * recorded digest. It then expands the base reel fitment and the sparse per-reel optic overrides
 * into per-reel arrays, narrows the key and DIP values to bytes, and parses the switch string
 * through SwitchLevels. Coins merges coin lines from the autoplay settings with the standard
 * fitment coins.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Impact;
using Sellaren.Core.Boards.Impact.Binding;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Impact;

/// <summary>Board settings for an Impact capture, stored as JSON.</summary>
/// <param name="SchemaVersion">Incremented for incompatible capture changes.</param>
/// <param name="Board">Always <c>impact</c>; prevents loading another board's capture.</param>
/// <param name="ProgramRomSha1">The exact program ROM that produced this capture.</param>
/// <param name="ReelOptos">Optional sparse per-reel optic overrides; missing values keep the base fitment.</param>
/// <param name="StartInput">Optional start pin; -1 when absent.</param>
/// <param name="Autoplay">Optional in-ROM AUTO button authority.</param>
/// <param name="SetPercent">Optional set-percentage DIP value.</param>
public sealed record ImpactProfile
{
    public const int CurrentSchemaVersion = 1;
    public const string BoardKey = "impact";
    /// <summary>
    /// Property names are written in camelCase, and null optional values are left out of the
    /// output, so absent overrides stay absent.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string Board { get; init; } = BoardKey;
    public required string ProgramRomSha1 { get; init; }

    public int Reels { get; init; } = 6;
    public int ReelHalfSteps { get; init; } = 96;
    public int ReelIndexStart { get; init; } = 6;
    public int ReelIndexEnd { get; init; } = 8;
    public IReadOnlyList<FmlReelOptoProfile>? ReelOptos { get; init; }
    public int Dip1 { get; init; }
    public int PercentageKey { get; init; }
    public int JackpotKey { get; init; }
    public int StakeKey { get; init; }
    public int HopperSense { get; init; } = 0x50;
    public string? Switches { get; init; }
    public int StartInput { get; init; } = -1;
    public ImpactAutoplayProfile? Autoplay { get; init; }
    public int? SetPercent { get; init; }
    public string? Provenance { get; init; }

    /// <summary>
    /// Computed on each read and never serialized, so it always reflects the current Autoplay
    /// value.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<(int Bit, int Pence)> Coins
    {
        get
        {
            var coins = new List<(int Bit, int Pence)>();
            foreach (var c in Autoplay?.Coins ?? Array.Empty<ImpactCoinProfile>())
            {
                if (c.Line > 0 && c.Line < (1 << 6) && (c.Line & (c.Line - 1)) == 0 && c.Pence > 0 &&
                    !coins.Any(k => k.Pence == c.Pence))
                    coins.Add((BitOperations.TrailingZeroCount(c.Line), c.Pence));
            }
            // A standard coin is appended only when neither its pence value nor its bit is already
            // used by an autoplay coin.
            coins.AddRange(ImpactFitment.StandardCoins
                .Where(s => !coins.Any(k => k.Pence == s.Pence || k.Bit == s.Bit)));
            return coins;
        }
    }

    public static ImpactProfile Parse(string json)
    {
        var profile = JsonSerializer.Deserialize<ImpactProfile>(json, JsonOptions) ??
            throw new FormatException("The profile is empty.");
        // A capture made for another board fails here instead of being loaded with the wrong
        // settings.
        if (profile.Board != BoardKey)
            throw new FormatException($"The profile is for board '{profile.Board}', not {BoardKey}.");
        return profile;
    }

    public static string Sha1(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Gives uppercase hex with no separators; ToConfiguration compares it without regard to
        // case.
        return Convert.ToHexString(SHA1.HashData(image));
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public byte[] SwitchLevels()
    {
        // Always ten bytes, zero by default. Tokens past the tenth are ignored and missing ones
        // stay zero, so "1F 00 A" gives 0x1F, 0x00, 0x0A and then seven zeros. A token that is not
        // hex makes byte.Parse throw.
        var result = new byte[10];
        if (Switches is null) return result;
        var parts = Switches.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < parts.Length && i < result.Length; i++)
            result[i] = byte.Parse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return result;
    }

    public ImpactConfiguration ToConfiguration(byte[] programImage, byte[] soundRom, byte[]? initialRam = null)
    {
        var digest = Sha1(programImage);
        // A mismatch throws before any configuration is built.
        if (!string.Equals(digest, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"The profile is for ROM {ProgramRomSha1}, not {digest}.");
        }

        // Each reel 0 to Reels-1 takes the first override with that Reel number. That override's
        // window always applies, but its Steps is used only when positive; otherwise ReelHalfSteps
        // is used. Inverted overrides for reels 0–5 set bit Reel in the mask, so reels 1 and 4
        // give 18. The unchecked byte casts keep the low eight bits, so 0x150 becomes 0x50.
        return new ImpactConfiguration
        {
            ProgramRom = programImage,
            SoundRom = soundRom,
            Reels = Reels,
            ReelHalfSteps = ReelHalfSteps,
            ReelIndexStart = ReelIndexStart,
            ReelIndexEnd = ReelIndexEnd,
            ReelIndexWindows = Enumerable.Range(0, Reels)
                .Select(i => ReelOptos?.FirstOrDefault(o => o.Reel == i) is { } o
                    ? (o.IndexStart, o.IndexEnd)
                    : (ReelIndexStart, ReelIndexEnd))
                .ToArray(),
            ReelSteps = Enumerable.Range(0, Reels)
                .Select(i => ReelOptos?.FirstOrDefault(o => o.Reel == i) is { Steps: > 0 } o
                    ? o.Steps : ReelHalfSteps)
                .ToArray(),
            ReelOptoInvertMask = (ReelOptos ?? []).Where(o =>
                o.Inverted && o.Reel is >= 0 and < 6)
                .Aggregate(0, (m, o) => m | (1 << o.Reel)),
            Dip1 = unchecked((byte)Dip1),
            PercentageKey = unchecked((byte)PercentageKey),
            JackpotKey = unchecked((byte)JackpotKey),
            StakeKey = unchecked((byte)StakeKey),
            HopperSense = unchecked((byte)HopperSense),
            Switches = SwitchLevels(),
            InitialRam = initialRam,
        };
    }
}
