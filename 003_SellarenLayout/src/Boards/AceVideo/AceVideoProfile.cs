using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.AceVideo;
using Sellaren.Core.Boards.AceVideo.Binding;

namespace Sellaren.Layout.Boards.AceVideo;

/// <summary>
/// A profile for one ROM image; ToConfiguration refuses any other image.
/// </summary>
public sealed record AceVideoProfile
{
    /// <summary>Version of this profile's JSON schema.</summary>
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string Board { get; init; } = "acevideo";

    /// <summary>
    /// SHA-1 of the 16 KB image this profile is for (see <see cref="Sha1"/>).
    /// </summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>
    /// The switch bytes as hex, lowest first (see <see cref="SwitchLevels"/>);
    /// null leaves them all zero.
    /// </summary>
    public string? Switches { get; init; }

    /// <summary>Input line the start button closes on; negative for the default.</summary>
    public int StartInput { get; init; } = -1;

    /// <summary>
    /// The machine's verified map; null for sets where the locations are not
    /// yet known.
    /// </summary>
    public AceVideoAutoplayProfile? Autoplay { get; init; }

    /// <summary>
    /// Percentage setting taken from the .gam, when it gave one.
    /// </summary>
    public int? SetPercent { get; init; }

    /// <summary>
    /// Where this profile came from, for <c>info</c> and the audit trail.
    /// </summary>
    public string? Provenance { get; init; }

    /// <summary>
    /// Parses a profile, rejecting one for another board.
    /// </summary>
    public static AceVideoProfile Parse(string json)
    {
        // A JSON null gives null here, hence the throw. Malformed JSON or a missing required
        // programRomSha1 throws JsonException instead.
        var profile = JsonSerializer.Deserialize<AceVideoProfile>(json, JsonOptions)
                      ?? throw new FormatException("The profile is empty.");

        // An ordinal, case-sensitive match. A document with no board key keeps the default and
        // passes.
        if (profile.Board != "acevideo")
        {
            throw new FormatException($"The profile is for board '{profile.Board}', not {"acevideo"}.");
        }

        return profile;
    }

    public static string Sha1(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Forty upper-case hex digits, the form Find and ToConfiguration compare against.
        return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(image));
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// The same options read and write, so property names round-trip as camelCase. Null members are
    /// left out and read back as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The eight IN1 switch bytes, lowest first.</summary>
    public byte[] SwitchLevels()
    {
        var levels = new byte[8];
        // A null or empty string leaves all eight bytes zero.
        if (Switches?.Length is > 0)
        {
            // Spaces are stripped so DefaultSwitches parses. Any other separator or an odd digit
            // count throws FormatException.
            var bytes = Convert.FromHexString(Switches.Replace(" ", string.Empty, StringComparison.Ordinal));

            // Bytes past the eighth are dropped, and missing ones stay zero. For example, "0A 02"
            // gives 0x0A, 0x02, then six zeros.
            System.Array.Copy(bytes, levels, Math.Min(bytes.Length, levels.Length));
        }

        return levels;
    }

    /// <summary>
    /// The board's coin lines with their values in pence.
    /// </summary>
    public IReadOnlyList<(byte Line, int Pence)> Coins() =>
        AceVideoKnownRamMaps.Coins
            .Where(c => c.Pence > 0 && c.Line is > 0 and <= byte.MaxValue)
            .Select(c => ((byte)c.Line, c.Pence))
            .ToArray();

    /// <summary>
    /// The cabinet's tube prices: the autoplay map's when the cabinet has one,
    /// otherwise the board default.
    /// </summary>
    public IReadOnlyList<int> TubePence() =>
        Autoplay?.PayoutPence
        ?? AceVideoFitment.DefaultTubePence;

    /// <summary>
    /// The hash is checked first, so another ROM's image is refused before it is split. SplitImage
    /// still rejects a size other than 16 KB.
    /// </summary>
    public AceVideoConfiguration ToConfiguration(byte[] image, byte[]? initialRam = null)
    {
        var actual = Sha1(image);
        // Case-insensitive so a hand-written lower-case hash still matches.
        if (!string.Equals(actual, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, not {actual}.");
        }

        var (program, graphics) = AceVideoProfileGenerator.SplitImage(image);
        return new AceVideoConfiguration
        {
            ProgramRom = program,
            GraphicsRom = graphics,
            Switches = SwitchLevels(),
            InitialRam = initialRam,
            TubePence = TubePence(),
            Coins = Coins(),
        };
    }
}
