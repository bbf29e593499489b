using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Buttons;
using Sellaren.Core.Boards.Mach2000;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.Mach2000;

/// <summary>What one Mach 2000 Revolution needs that the checksum does not tell: how its reels
/// stop, where its switches sit, which coins reach it, and where Start is.
/// <para>Keyed by the SHA-1 of the master and slave halves joined in image order, master
/// first.</para></summary>
public sealed record Mach2000RevolutionProfile
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>A half of the joined image: 32 KB.</summary>
    public const int ProgramBytes = 32768;

    /// <summary>
    /// Null members such as Provenance or Switches are left out of the written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string Board { get; init; } = "mach2000e";
    public required string ProgramSha1 { get; init; }
    /// <summary>How many reels the board drives.</summary>
    public int Reels { get; init; } = 3;
    /// <summary>Reel steps, indexed by reel.</summary>
    public IReadOnlyList<int> ReelSteps { get; init; }
    /// <summary>DIP1 byte handed to the configuration.</summary>
    public int Dip1 { get; init; }
    /// <summary>DIP2 byte handed to the configuration.</summary>
    public int Dip2 { get; init; }
    /// <summary>The switch levels as up to 10 hex digits, spaces allowed. Null or empty leaves
    /// every level zero.</summary>
    public string? Switches { get; init; }
    /// <summary>The input Start is wired to. -1 means Start names no bit.</summary>
    public int StartInput { get; init; } = -1;
    /// <summary>Tube values in pence, handed to the configuration as its slide values.</summary>
    public IReadOnlyList<int> TubePence { get; init; }
    /// <summary>Where the profile came from.</summary>
    public string? Provenance { get; init; }

    public static Mach2000RevolutionProfile Parse(string json)
    {
        // The JSON literal null deserialises to null, which is reported as an empty profile.
        var profile = JsonSerializer.Deserialize<Mach2000RevolutionProfile>(json, JsonOptions)
                      ?? throw new FormatException("The profile is empty.");
        // A profile for another board is refused here, before any of its fields are used.
        if (profile.Board != "mach2000e")
            throw new FormatException($"The profile is for board '{profile.Board}', not mach2000e.");
        return profile;
    }

    /// <summary>SHA-1 of the two halves in their image order, master first.</summary>
    public static string Sha1(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        return Convert.ToHexString(SHA1.HashData(image));
    }

    /// <summary>The two 32 KB sets joined into one 64 KB image, master bank first, whatever
    /// their file sizes: each takes the end of its half and the rest is zero.</summary>
    public static byte[] Join(byte[] master, byte[] slave)
    {
        ArgumentNullException.ThrowIfNull(master);
        ArgumentNullException.ThrowIfNull(slave);
        var image = new byte[2 * ProgramBytes];
        var m = Math.Min(master.Length, ProgramBytes);
        var s = Math.Min(slave.Length, ProgramBytes);
        // Each half is right-aligned and any leading gap is zero. A 16 KB master lands at
        // 16384..32767, and a 40 KB master keeps only its last 32768 bytes.
        master.AsSpan(master.Length - m, m).CopyTo(image.AsSpan(ProgramBytes - m));
        slave.AsSpan(slave.Length - s, s).CopyTo(image.AsSpan(2 * ProgramBytes - s));
        return image;
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public byte[] SwitchLevels()
    {
        var raw = new byte[5];
        if (Switches is { Length: > 0 } text)
        {
            // Spaces are stripped first. Odd-length or non-hex text makes FromHexString throw
            // FormatException. Only the first 5 bytes are used, and missing ones stay zero, so "0A
            // 1B" gives 0A 1B 00 00 00.
            var bytes = Convert.FromHexString(text.Replace(" ", string.Empty, StringComparison.Ordinal));
            Array.Copy(bytes, raw, Math.Min(bytes.Length, raw.Length));
        }
        return raw;
    }

    /// <summary>
    /// Entries with no value or a line outside 1..255 are dropped, so the cast to byte cannot wrap.
    /// </summary>
    public IReadOnlyList<(byte Line, int Pence)> Coins()
        => [.. Mach2000KnownRamMaps.Coins
               .Where(c => c.Pence > 0 && c.Line is > 0 and <= byte.MaxValue)
               .Select(c => ((byte)c.Line, c.Pence))];

    public Mach2000RevolutionConfiguration ToConfiguration(byte[] joined, byte[]? battery = null)
    {
        var sha1 = Sha1(joined);
        // ToHexString yields upper case, so a profile written in lower case still matches.
        if (!string.Equals(sha1, ProgramSha1, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"The profile is for programs {ProgramSha1}, not {sha1}.");
        return new Mach2000RevolutionConfiguration
        {
            MasterRom = joined[..ProgramBytes],
            SlaveRom = joined[ProgramBytes..],
            Reels = Reels,
            ReelSteps = ReelSteps,
            SlidePence = TubePence,
            Coins = Coins(),
            Dip1 = (byte)Dip1,
            Dip2 = (byte)Dip2,
            Switches = SwitchLevels(),
            InitialRam = battery,
        };
    }
}
