using System.Collections.Generic;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Programs;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// One program image's entry in a layout's index. Shared by the runnable
/// require token and the template plug-in shapes.
/// </summary>
public sealed record RomBinding
{
    /// <summary>MAME role name ("necjpr", "colorand2k", ...).</summary>
    public RomRole Role { get; init; }

    /// <summary>Package-relative path of the .U6 image file.</summary>
    public string Path { get; init; } = "";

    /// <summary>Lowercase hex SHA-256 of the image file's bytes.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Sha256 { get; init; }

    /// <summary>Which motherboard generation the image belongs to.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Board { get; init; }

    /// <summary>Optional package-relative path to a matching CompactFlash image.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CompactFlashPath { get; init; }

    /// <summary>
    /// Plug fitment override the layout needs from the program.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlugFitmentOverride? Fitment { get; init; }

    /// <summary>
    /// Named cabinet doors in device order.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<CabinetDoor>? Doors { get; init; }

    /// <summary>
    /// Mined provenance the layout was designed against.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RomProvenance? DesignedFor { get; init; }
}

/// <summary>
/// Mined authority used when a package was authored against a specific image.
/// </summary>
public sealed record RomProvenance
{
    /// <summary>The image Title recorded in the existing program record.</summary>
    public string Title { get; init; } = "";

    /// <summary>Lowercase SHA-256 of the raw .U6 image file when that is the hash form used.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Sha256 { get; init; }

    /// <summary>Lowercase SHA-256 of an expanded full-memory image when that is the hash form used.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ImageSha256 { get; init; }
}
