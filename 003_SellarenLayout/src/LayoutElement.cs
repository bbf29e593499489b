using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sellaren.Layout;

/// <summary>
/// One drawn piece of a layout: where it sits on the canvas, which board it belongs to, and how the
/// designer treats it. Each kind is a record deriving from this one; layout.json names the kind in
/// its <c>type</c> member (see <see cref="LayoutJson"/>).
/// </summary>
public abstract record LayoutElement
{
    /// <summary>The element's stable id, unique within the layout (see <see cref="ElementId"/>).</summary>
    public string Id { get; init; } = "";

    /// <summary>The name the designer lists the element under.</summary>
    public string? Name { get; init; }

    /// <summary>The left edge on the canvas.</summary>
    public double X { get; init; }

    /// <summary>The top edge on the canvas.</summary>
    public double Y { get; init; }

    /// <summary>The width on the canvas.</summary>
    public double Width { get; init; }

    /// <summary>The height on the canvas.</summary>
    public double Height { get; init; }

    /// <summary>The board of a linked cabinet the element belongs to; 0 is the first.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int BoardIndex { get; init; }

    /// <summary>Whether the designer keeps the element from being moved; null is unlocked.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Locked { get; init; }

    /// <summary>Whether the element is drawn only in the designer, not in play.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool HideInViewMode { get; init; }

    /// <summary>Where the element sits on the cabinet photo, so it follows the photo when that is re-placed.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PhotoAnchor? PhotoAnchor { get; set; }

    /// <summary>Members of the element's JSON this build does not know, written back unchanged.</summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; set; }
}
