/*
 * Stores a board setup for one program ROM. The setup round-trips through camel-case JSON and
 * becomes a Sys5Configuration for the emulator core. Parse deserializes the JSON and rejects any
 * Board other than "sys5", and ToJson writes it back with null members left out. ToConfiguration
 * checks the program image's SHA-1 against ProgramRomSha1 first, then lays per-reel ReelOptos
 * entries over the global reel defaults and parses the switch hex. Coins and TubePence are derived
 * from the autoplay section, fall back to Sys5Fitment, and are never serialized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using Sellaren.Core.Boards.Sys5;
using Sellaren.Core.Boards.Sys5.Binding;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Sys5;

public sealed record Sys5Profile
{
    public const int CurrentSchemaVersion = 1;

    public const string BoardKey = "sys5";

    public const string SaaChipName = "saa1099";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string Board { get; init; } = BoardKey;

    public required string ProgramRomSha1 { get; init; }

    public int Reels { get; init; } = 4;

    public int ReelHalfSteps { get; init; } = 200;

    public int ReelIndexStart { get; init; } = 6;

    public int ReelIndexEnd { get; init; } = 8;

    public IReadOnlyList<FmlReelOptoProfile>? ReelOptos { get; init; }

    public int Dip1 { get; init; }

    public int Dip2 { get; init; }

    public int Rotary { get; init; }

    public int ExtensionPort { get; init; } = 255;

    public string? Switches { get; init; }

    public int StartInput { get; init; } = -1;

    public string? SoundChip { get; init; }

    public Sys5AutoplayProfile? Autoplay { get; init; }

    public int? SetPercent { get; init; }

    public string? Provenance { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<(int Bit, int Pence)> Coins
    {
        get
        {
            var coins = new List<(int Bit, int Pence)>();

            foreach (var coin in Autoplay?.Coins ?? Array.Empty<Sys5CoinProfile>())
            {
                var bit = coin.Line;
                if (bit <= 0 || bit >= 256 || (coin.Line & (coin.Line - 1)) != 0 || coin.Pence <= 0)
                {
                    continue;
                }

                // When two coins have the same pence value, the first one listed wins.
                if (!coins.Any(k => k.Pence == coin.Pence))
                {
                    coins.Add((BitOperations.TrailingZeroCount(coin.Line), coin.Pence));
                }
            }

            // A standard coin is added only if a profile coin uses neither its pence value nor its
            // bit.
            coins.AddRange(Sys5Fitment.StandardCoins.Where(s => !coins.Any(k => k.Pence == s.Pence || k.Bit == s.Bit)));
            return coins;
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<int> TubePence =>
        Autoplay?.TriacPence is { Count: > 0 } pences ? pences : Sys5Fitment.TubePence;

    public static Sys5Profile Parse(string json)
    {
        var value = JsonSerializer.Deserialize<Sys5Profile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");

        // The comparison is case-sensitive. JSON with no board member keeps the default "sys5" and
        // passes.
        if (value.Board != BoardKey)
        {
            throw new FormatException($"The profile is for board '{value.Board}', not {BoardKey}.");
        }

        return value;
    }

    public static string Sha1(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Gives 40 uppercase hex characters, the form ToConfiguration compares against.
        return Convert.ToHexString(SHA1.HashData(image));
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public byte[] SwitchLevels()
    {
        // Always returns eight bytes. Tokens are space-separated, so "ff 0f" gives ff, 0f and then
        // six zeros. Tokens past the eighth are ignored, and an invalid token makes byte.Parse
        // throw.
        byte[] bytes = new byte[8];
        if (Switches is not null)
        {
            var hex = Switches.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < hex.Length && i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(hex[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
        }
        return bytes;
    }

    public Sys5Configuration ToConfiguration(byte[] programImage, byte[] soundRom, byte[]? initialRam = null)
    {
        var sha1 = Sha1(programImage);
        // The check ignores case, so a lowercase hash in the profile still matches.
        if (!string.Equals(sha1, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, not {sha1}.");
        }

        return new Sys5Configuration
        {
            ProgramRom = programImage,
            SoundRom = soundRom,
            Reels = Reels,
            ReelHalfSteps = ReelHalfSteps,
            ReelIndexStart = ReelIndexStart,
            ReelIndexEnd = ReelIndexEnd,
            ReelIndexWindows = [.. Enumerable.Range(0, Reels).Select(i => ReelOptos?.FirstOrDefault(o => o.Reel == i) is { } o ? (o.IndexStart, o.IndexEnd) : (ReelIndexStart, ReelIndexEnd))],
            ReelSteps = [.. Enumerable.Range(0, Reels).Select(i => ReelOptos?.FirstOrDefault(o => o.Reel == i) is { } o && o.Steps > 0 ? o.Steps : ReelHalfSteps)],
            ReelOptoInvertMask = ReelOptos?.Where(o => o.Inverted && o.Reel is >= 0 and < 8).Aggregate(0, (m, o) => m | (1 << o.Reel)) ?? 0,
            Dip1 = (byte)Dip1,
            Dip2 = (byte)Dip2,
            Rotary = (byte)Rotary,
            ExtensionPort = (byte)ExtensionPort,
            Switches = SwitchLevels(),
            InitialRam = initialRam,
            SoundChip = string.Equals(SoundChip, SaaChipName, StringComparison.OrdinalIgnoreCase)
                ? Sys5SoundChip.Saa1099 : Sys5SoundChip.Raw,
        };
    }
}
