using System.Text.Json;
using System.Text.Json.Nodes;
using Sellaren.Core.Boards.Mpu4;
using Sellaren.Core.Boards.Mpu4Plasma;
using Sellaren.Layout.Boards.Mpu4;

namespace Sellaren.Layout.Boards.Mpu4Plasma;

/// <summary>
/// A machine profile for the MPU4 with the plasma card: the MPU4 profile of the
/// machine program, stored under this board's key so an MPU4 reader rejects it,
/// plus the SHA-1 of the plasma card's program and where the MPU4 program ends
/// in the joined game ROM.
/// </summary>
public sealed record Mpu4PlasmaProfile
{
    public const string BoardKey = Mpu4PlasmaBoardSet.BoardKey;

    /// <summary>The JSON property that holds the plasma card's program hash.</summary>
    private const string PlasmaRomProperty = "plasmaRomSha1";
    /// <summary>
    /// This property is optional. Where it is absent, Parse gives FirmwareBytes as null, and Load
    /// refuses the profile.
    /// </summary>
    private const string FirmwareBytesProperty = "firmwareBytes";

    /// <summary>The MPU4 program's hash, checksum, addressing and switches.</summary>
    public required Mpu4Profile Mpu4 { get; init; }
    /// <summary>SHA-1 of the plasma card's program image.</summary>
    public required string PlasmaRomSha1 { get; init; }

    /// <summary>
    /// The length of the MPU4 program at the start of the layout's <c>game</c> ROM, and so where the plasma program begins;
    /// null where the profile does not say.
    /// </summary>
    public int? FirmwareBytes { get; init; }

    public string Board => BoardKey;
    public string ProgramRomSha1 => Mpu4.ProgramRomSha1;

    /// <summary>Reads a profile (the format of <see cref="ToJson"/>).</summary>
    /// <remarks>
    /// The plasma ROM hash and <c>firmwareBytes</c> are lifted out and the rest
    /// is read as an MPU4 profile.
    /// </remarks>
    public static Mpu4PlasmaProfile Parse(string json)
    {
        JsonObject root;
        try { root = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("The profile is not a JSON object."); }
        catch (JsonException e) { throw new FormatException("The profile is not valid JSON: " + e.Message, e); }
        // A missing board property reads as empty, so the message names '' and the profile is
        // refused.
        var board = root["board"]?.GetValue<string>() ?? string.Empty;
        if (board != BoardKey) throw new FormatException($"The profile is for board '{board}', not {BoardKey}.");
        var plasmaSha1 = root[PlasmaRomProperty]?.GetValue<string>() ?? throw new FormatException("plasmaRomSha1 is missing.");
        var firmwareBytes = root[FirmwareBytesProperty]?.GetValue<int>();
        // The plasma-only properties are removed and board is set back to "mpu4", so the MPU4
        // parser sees a plain MPU4 profile. Under this board's key it would refuse it.
        root.Remove(PlasmaRomProperty);
        root.Remove(FirmwareBytesProperty);
        root["board"] = "mpu4";
        return new Mpu4PlasmaProfile { Mpu4 = Mpu4Profile.Parse(root.ToJsonString()), PlasmaRomSha1 = plasmaSha1, FirmwareBytes = firmwareBytes };
    }

    /// <summary>The profile as JSON: the MPU4 section under this board's key, with the plasma ROM hash and the MPU4 program's length.</summary>
    public string ToJson()
    {
        // This is the reverse of Parse: start from the MPU4 JSON, put back this board's key, then
        // add the plasma properties.
        var root = (JsonObject)JsonNode.Parse(Mpu4.ToJson())!;
        root["board"] = BoardKey;
        root[PlasmaRomProperty] = PlasmaRomSha1;
        // A null length is left out rather than written as null, so Parse reads it back as null.
        if (FirmwareBytes is { } firmwareBytes) root[FirmwareBytesProperty] = firmwareBytes;
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>The MPU4 configuration this profile describes, for <paramref name="firmware"/>.</summary>
    public Mpu4Configuration ToMainConfiguration(byte[] firmware, byte[]? initialRam = null, Sellaren.Core.Devices.Fitment.BoardFitment? fitment = null)
    {
        var config = Mpu4.ToConfiguration(firmware, null, initialRam);
        // A null fitment keeps whatever fitment the MPU4 configuration already has.
        return fitment != null ? config with { Fitment = fitment } : config;
    }

    /// <summary>The plasma card's half of the machine; <paramref name="plasmaImage"/> must be
    /// the image this profile was written against.</summary>
    public Mpu4PlasmaConfiguration ToPlasmaConfiguration(byte[] plasmaImage)
    {
        // Any other plasma image throws here rather than building a board the profile does not
        // describe.
        var plasmaSha1 = Mpu4Profile.Sha1(plasmaImage);
        if (!string.Equals(plasmaSha1, PlasmaRomSha1, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"The profile's plasma program is {PlasmaRomSha1}, not {plasmaSha1}.");
        return new Mpu4PlasmaConfiguration { ProgramRom = plasmaImage };
    }

    public void ApplySwitches(Mpu4PlasmaBoard board)
    {
        ArgumentNullException.ThrowIfNull(board);
        // Only the main MPU4 board takes switches from the profile. The plasma card gets none.
        Mpu4.ApplySwitches(board.Main);
    }
}
