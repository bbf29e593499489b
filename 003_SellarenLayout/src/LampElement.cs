/*
 * Describes one lamp on the layout as an immutable record: which lights it follows, how it looks
 * lit and unlit, and optional extras such as picture lines, cells and a chaser. Members marked to
 * be skipped when at their default are left out of written JSON. RemapLinePictures builds remapped
 * copies of the picture lines and leaves the record itself unchanged.
 */
using System.Text.Json.Serialization;

namespace Sellaren.Layout;

/// <summary>A lamp on the layout: the lights it is bound to, and how to draw it lit and unlit.</summary>
public sealed record LampElement : LayoutElement
{
    /// <summary>The most colours a lamp mixes.</summary>
    public const int MaximumMixColours = 16;

    /// <summary>The most picture lines a lamp carries.</summary>
    public const int MaximumLines = 12;

    public LampBinding Lamp { get; init; } = new LampBinding(17, 0);

    public string? Caption { get; init; }

    public string? OnImage { get; init; }

    public string? OffImage { get; init; }

    public LampBinding? SecondLamp { get; init; }

    public string? SecondOnImage { get; init; }

    public IReadOnlyList<LampLight>? ExtraLamps { get; init; }

    /// <summary>
    /// False, zero and the enum's default value are not written for members marked like this, so
    /// they fall back to that same default when read back.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Filled { get; init; }

    public string? FontFamily { get; init; }

    public string? OnColour { get; init; }

    public string? OffColour { get; init; }

    public double? BloomRadius { get; init; }

    public string? GlowColour { get; init; }

    public double? HaloOpacity { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public LampShape Shape { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Backlit { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double FontSize { get; init; }

    public string? OnTextColour { get; init; }

    public string? OffTextColour { get; init; }

    public string? BorderColour { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double BorderThickness { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool NoOutline { get; init; }

    public IReadOnlyList<string>? MixColours { get; init; }

    public int? ColourFadeMs { get; init; }

    public LampOverlay? Overlay { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double CornerRadius { get; init; }

    public IReadOnlyList<LampBlend>? Blend { get; init; }

    public IReadOnlyList<LampPictureLine>? Lines { get; init; }

    /// <summary>The picture lines with each on-image and mask passed through <paramref name="remap"/>,
    /// or null when there are no lines.</summary>
    public IReadOnlyList<LampPictureLine>? RemapLinePictures(Func<string, string> remap)
    {
        // The check runs before Lines is looked at, so a null remap throws even when there are no
        // lines.
        ArgumentNullException.ThrowIfNull(remap);
        // Gives null, not an empty list, when Lines is null. Each line is copied with only OnImage
        // and Mask replaced, and ToArray calls remap once per line right away rather than on each
        // enumeration.
        return Lines?
            .Select(line => line with { OnImage = remap(line.OnImage), Mask = remap(line.Mask) })
            .ToArray();
    }

    public IReadOnlyList<LampCell>? Cells { get; init; }

    public LampChaser? Chaser { get; init; }
}
