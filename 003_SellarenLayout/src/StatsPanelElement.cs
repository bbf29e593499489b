using System.Collections.Immutable;
using System.Text.Json.Serialization;
namespace Sellaren.Layout;
/// <summary>
/// The statistics panel that the service mode has always drawn, now at a normalised slot.
/// </summary>
public sealed record StatsPanelElement : LayoutElement
{
    /// <summary>Which block of figures the panel reads from the game.</summary>
    public StatsPanelKind Kind { get; init; }

    /// <summary>How the cabinet chooses which rows reach the screen.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ReadoutStyle Style { get; init; }

    /// <summary>
    /// Has no skip-when-default attribute and defaults to true, so a layout that omits it still
    /// shows the caption.
    /// </summary>
    public bool ShowCaption { get; init; } = true;

    /// <summary>
    /// Left out of the written file while it holds the enum's default value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public SegmentLedStyle LedStyle { get; init; }

    /// <summary>
    /// The panel's face colour. There is no default, so it stays null until a layout supplies one,
    /// as do the lit and unlit colours below.
    /// </summary>
    public string BackgroundColour { get; init; }

    public string LitColour { get; init; }

    public string UnlitColour { get; init; }

    /// <summary>The win-row lamps on the panel, one behind each value cell.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<LampBinding> WinRowLamps { get; init; }

    /// <summary>
    /// The lit row-total readouts on the panel, one behind each value cell.
    /// Null keeps the panel's own value column.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<LampBinding> WinRowValueLamps { get; init; }
}
