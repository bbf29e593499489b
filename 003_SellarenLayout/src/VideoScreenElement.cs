using System.Collections.Immutable;
using System.Text.Json.Serialization;
using Sellaren.Core.Video;
namespace Sellaren.Layout;
/// <summary>
/// A screen fed from one of the game's live video sources, with an optional printed
/// bezel and a surround.
/// </summary>
public sealed record VideoScreenElement : LayoutElement
{
    /// <summary>Which published video texture the screen shows.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Source { get; init; }

    /// <summary>How the aspect-preserved image fills its slot when it does not fill it exactly.</summary>
    public ImageFit Fit { get; init; } = ImageFit.Uniform;

    /// <summary>How the source is turned to fill its slot.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public VideoRotation Rotation { get; init; }

    /// <summary>The screen's own face colour, laid before the video paints over it.</summary>
    public string ScreenColour { get; init; }

    /// <summary>
    /// The colour of the printed bezel round the screen.
    /// </summary>
    public string BezelColour { get; init; }

    /// <summary>
    /// Defaults to 2 when the layout omits it.
    /// </summary>
    public double BezelThickness { get; init; } = 2;

    /// <summary>
    /// Defaults to 4, unlike the text label's corner radius, which starts at zero.
    /// </summary>
    public double CornerRadius { get; init; } = 4;
}
