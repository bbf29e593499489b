using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using Sellaren.Core.Boards.Mpu5;

namespace Sellaren.Layout.Boards.Mpu5;

/// <summary>
/// A small JSON profile for a supported game. It names the game's ROM, the PIC that pairs
/// with it, and the settings a dump does not record. The specific game ROM is confirmed by
/// its checksum.
/// </summary>
public sealed record Mpu5Profile
{
    public const int CurrentSchemaVersion = 1;
    public const string BoardKey = "mpu5";

    /// <summary>
    /// Keys are read and written in camelCase, and the match on read is case-sensitive. Null
    /// optional settings are left out of the written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string Board { get; init; } = BoardKey;

    /// <summary>The SHA-1 of the concatenated game ROM, as WinIDEA reports it.</summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>How many equal program ROM files the game image is split into.</summary>
    public int ProgramRomFiles { get; init; } = 1;

    /// <summary>The PIC game code.</summary>
    public string? PicCode { get; init; }

    /// <summary>The PIC key words the game ROM carries.</summary>
    public int StakeKey { get; init; }

    public int JackpotKey { get; init; }

    /// <summary>The PIC key word that names the game's return to player.</summary>
    public int PercentageKey { get; init; }

    public int Dip1 { get; init; }

    public int Dip2 { get; init; } = 32;

    /// <summary>The second meter strip's labels, or none.</summary>
    public IReadOnlyList<Mpu5SecMeterProfile>? SecMeters { get; init; }

    public bool AlphaPosition0Leftmost { get; init; } = true;

    /// <summary>The reels the layout supports.</summary>
    public int Reels { get; init; } = 1;

    /// <summary>Each reel's stop count. Empty until something has been measured.</summary>
    public IReadOnlyList<int>? ReelSteps { get; init; }

    /// <summary>The hopper coin value, so payouts scale into coins.</summary>
    public int HopperCoinPence { get; init; } = 100;

    public int HopperType { get; init; } = 0;

    public int SecondHopperCoinPence { get; init; }

    public int PicType { get; init; } = 1;

    /// <summary>The second mechanical device when the layout has one.</summary>
    public int ChannelBDevice { get; init; } = -1;

    /// <summary>Reserved; the input map is in the layout's physical.ini for now.</summary>
    public int StartInput { get; init; } = 32;

    public Mpu5AutoplayProfile? Autoplay { get; init; }

    public int? SetPercent { get; init; }

    public string? Provenance { get; init; }

    public static Mpu5Profile Parse(string json)
    {
        // Deserialization fails when the required checksum is missing, and a JSON null gives the
        // empty-profile error.
        var profile = JsonSerializer.Deserialize<Mpu5Profile>(json, JsonOptions)
                      ?? throw new FormatException("The profile is empty.");
        // A profile with no board key keeps the default and passes. The comparison is
        // case-sensitive.
        if (profile.Board != BoardKey)
        {
            throw new FormatException($"The profile is for board '{profile.Board}', not {BoardKey}.");
        }

        return profile;
    }

    /// <summary>The SHA-1 of the game ROM, taken over the concatenation of the program ROM files.</summary>
    public static string Sha1(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        // Appending the files in order hashes exactly their concatenation, so the hash of the
        // split files equals the hash of the joined ROM.
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        foreach (var file in files)
        {
            sha.AppendData(file);
        }

        return Convert.ToHexString(sha.GetHashAndReset());
    }

    /// <summary>Splits a joined game ROM into its program ROM files, in order.</summary>
    public IReadOnlyList<byte[]> SplitProgram(byte[] joined)
    {
        ArgumentNullException.ThrowIfNull(joined);
        // A zero or negative file count is treated as one, so the division below never divides by
        // zero.
        var files = Math.Max(1, ProgramRomFiles);
        // An empty ROM is rejected here even though zero divides evenly.
        if (joined.Length == 0 || joined.Length % files != 0)
        {
            throw new InvalidDataException(
                $"The game ROM ({joined.Length} bytes) does not divide into {files} equal program ROM files.");
        }

        var size = joined.Length / files;
        // Each file is a copied slice of equal size, so 512 bytes with two files gives bytes 0 to
        // 255 and 256 to 511, and later changes to the joined array do not reach them.
        return Enumerable.Range(0, files).Select(i => joined.AsSpan(i * size, size).ToArray()).ToArray();
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>Builds the Core loader configuration. The ROM is checked against the profile's checksum first.</summary>
    public Mpu5Configuration ToConfiguration(IReadOnlyList<byte[]> programRom, byte[]? initialRam = null)
    {
        var sha = Sha1(programRom);
        // The computed hex is uppercase, and the stored checksum may be in either case.
        if (!string.Equals(sha, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, not {sha}.");
        }

        return new Mpu5Configuration
        {
            ProgramRom = programRom,
            InitialRam = initialRam,
            RamBytes = initialRam is { Length: Mpu5Layout.ExtendedRamBytes } ? Mpu5Layout.ExtendedRamBytes : Mpu5Layout.DefaultRamBytes,
            PicCode = PicCode,
            StakeKey = (byte)StakeKey,
            JackpotKey = (byte)JackpotKey,
            PercentageKey = (byte)PercentageKey,
            Dip1 = (byte)Dip1,
            Dip2 = (byte)Dip2,
            SecMeters = SecMeters?.Select(m => (m.Label, m.Value)).ToArray(),
            AlphaPosition0Leftmost = AlphaPosition0Leftmost,
            HopperType = HopperType,
            PicType = PicType,
            ChannelBDevice = ChannelBDevice,
            ReelSteps = ReelSteps,
        };
    }

    /// <summary>Takes the reel step counts from the layout's own declarations.</summary>
    /// <returns>This profile, unchanged, when the layout declares no reels.</returns>
    public Mpu5Profile WithLayoutReelSteps(IReadOnlyList<Import.FmlRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        var reels = Import.FmlReelOptoProfile.FromRecords(records, Reels);
        var steps = Import.FmlReelOptoProfile.StepsPerReel(reels, Reels, Import.FmlLayoutDiagnostics.MachineSteps);
        if (steps is null)
        {
            return this;
        }

        // The note lists only reels whose step count differs from the machine's, so it can end
        // with an empty list.
        var note = "reel turns from the layout: " + string.Join(", ", reels.Where(o => o.Steps != Import.FmlLayoutDiagnostics.MachineSteps)
            .Select(o => FormattableString.Invariant($"reel {o.Reel} {o.Steps} steps")));
        // This returns a copy, and any earlier provenance is kept ahead of the new note.
        return this with
        {
            ReelSteps = steps,
            Provenance = Provenance is null ? note : $"{Provenance}; {note}",
        };
    }
}
