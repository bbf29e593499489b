using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Mpu1;

namespace Sellaren.Layout.Boards.Mpu1;

/// <summary>
/// One Barcrest MPU1 board set: the one ROM image an MPU1 game program is built from,
/// and the things that vary between games — the triac wiring, the stepper reels, and the
/// meter mask — that the board descriptor does not carry. (The program ROM itself is the
/// layout's, kept beside this file.)
/// </summary>
public sealed record Mpu1Profile
{
    /// <summary>Increments on an incompatible change to the contract.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Parse and ToJson share these options, so a written profile reads back the same way:
    /// camelCase names, nulls omitted, enums as names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string Board { get; init; } = "mpu1";

    /// <summary>
    /// SHA-1 of the program ROM, uppercase hexadecimal.
    /// </summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>
    /// The byte length of each file the ROM was assembled from, in order; omitted, the image
    /// loads as one file.
    /// </summary>
    public IReadOnlyList<int> FileLengths { get; init; } = [];

    /// <summary>The game's triac wiring.</summary>
    public Mpu1Wiring Wiring { get; init; }

    /// <summary>The reel count; four unless stated.</summary>
    public int Reels { get; init; } = 4;

    /// <summary>The meter-display mask's switches.</summary>
    public int Switches { get; init; }

    /// <summary>What the wiring was read from: the analysis file, MAME's driver, a recording.</summary>
    public string Provenance { get; init; } = "";

    public static Mpu1Profile Parse(string json)
    {
        var profile = JsonSerializer.Deserialize<Mpu1Profile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");
        // The board check is case-sensitive, so "MPU1" is refused.
        if (profile.Board != "mpu1") throw new FormatException($"The profile is for board '{profile.Board}', not mpu1.");
        return profile;
    }

    public static string Sha1(byte[] program)
    {
        ArgumentNullException.ThrowIfNull(program);
        // Convert.ToHexString gives uppercase hex, as ProgramRomSha1 expects.
        return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(program));
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// The ROM image split into the files it was recorded as, or the image whole, when no
    /// lengths are recorded.
    /// </summary>
    public IReadOnlyList<byte[]> Files(byte[] program)
    {
        ArgumentNullException.ThrowIfNull(program);
        if (FileLengths.Count == 0) return [program];

        var loaded = new List<byte[]>();
        var offset = 0;
        foreach (var length in FileLengths)
        {
            // The last file is clipped to what remains. For example, lengths [2048, 2048] on a
            // 3000-byte image give 2048 and 952 bytes. Bytes past the summed lengths are dropped,
            // and a length that starts beyond the end throws.
            loaded.Add(program.AsSpan(offset, Math.Min(length, program.Length - offset)).ToArray());
            offset += length;
        }
        return loaded;
    }

    /// <summary>
    /// The board configuration for this set, the interpreter assembled over the program
    /// (<c>Mpu1Rom.Build</c>).
    /// </summary>
    public Mpu1Configuration ToConfiguration(byte[] program, byte[]? ram = null)
    {
        var sha = Sha1(program);
        // The ROM is checked again here, so a profile never configures a program it was not made
        // for.
        if (!string.Equals(sha, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, not {sha}.");

        return new Mpu1Configuration
        {
            Cartridge = Mpu1Rom.Build(Files(program)).Item1,
            Wiring = Wiring,
            Reels = Reels,
            InitialRam = ram,
            Switches = (byte)Switches,
        };
    }
}
