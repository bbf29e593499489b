using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Marian;

namespace Sellaren.Layout.Boards.Marian;

/// <summary>
/// One Marian game, measured: the program ROM by its hash, the files it splits into, the reels and
/// where their data starts, the wiring and dips, the pence a coin buys, and where the profile came from.
/// </summary>
public sealed record MarianProfile
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string Board { get; init; } = MarianBoardSet.BoardKey;

    /// <summary>SHA-1 of the whole program — what the emulator matches the bundle's ROM against.</summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>The program's separate files in address order (ic5 at $0000, optionally ic4 at $2000); empty splits it at 8 KB.</summary>
    public IReadOnlyList<int> FileLengths { get; init; } = System.Array.Empty<int>();

    /// <summary>Reels driven; three unless the set says otherwise.</summary>
    public int Reels { get; init; } = 3;

    /// <summary>Each reel's start into the ROM, or null.</summary>
    public IReadOnlyList<int>? ReelStarts { get; init; }

    /// <summary>Wiring, up to five bytes in hex, or null for all zero.</summary>
    public string? Switches { get; init; }
    public int Dips { get; init; }

    /// <summary>Pence for what one accepted coin buys.</summary>
    public int TokenPence { get; init; } = 10;

    /// <summary>Where this profile came from.</summary>
    public string? Provenance { get; init; }

    public static MarianProfile Parse(string json)
    {
        var profile = JsonSerializer.Deserialize<MarianProfile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");
        // A profile with no board field keeps the default "marian" and passes this check.
        if (profile.Board != MarianBoardSet.BoardKey)
            throw new FormatException($"The profile is for board '{profile.Board}', not {MarianBoardSet.BoardKey}.");
        return profile;
    }

    public static string Sha1(byte[] program)
    {
        ArgumentNullException.ThrowIfNull(program);
        // Upper-case hex, so any comparison against it must ignore case.
        return Convert.ToHexString(SHA1.HashData(program));
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>The files the profile reads <paramref name="program"/> as.</summary>
    public IReadOnlyList<byte[]> Files(byte[] program)
    {
        ArgumentNullException.ThrowIfNull(program);
        // With no lengths, a 10000-byte program splits into 8192 and 1808, and one of 8 KB or less
        // has an empty second file.
        if (FileLengths.Count == 0) return [program[..Math.Min(program.Length, 8192)], program.Length > 8192 ? program[8192..] : []];
        var files = new List<byte[]>();
        var at = 0;
        foreach (var length in FileLengths)
        {
            // A length that runs past the end is cut to what remains; the offset still advances by
            // the full stated length.
            files.Add(program.AsSpan(at, Math.Max(0, Math.Min(length, program.Length - at))).ToArray());
            at += length;
        }
        return files;
    }

    public MarianConfiguration ToConfiguration(byte[] program, byte[]? ram = null)
    {
        var actual = Sha1(program);
        if (!string.Equals(actual, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, not {actual}.");
        // Wiring is always five bytes. Extra hex bytes are dropped, and missing ones stay zero.
        var wiring = new byte[5];
        if (Switches != null)
        {
            // An odd-length or non-hex string throws FormatException here.
            var bytes = Convert.FromHexString(Switches);
            Array.Copy(bytes, wiring, Math.Min(bytes.Length, wiring.Length));
        }
        return new MarianConfiguration
        {
            Program = MarianRom.Image(Files(program)),
            Reels = Reels,
            ReelStarts = ReelStarts,
            InitialRam = ram,
            Switches = wiring,
            Dips = (byte)Dips,
            TokenPence = TokenPence,
        };
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
