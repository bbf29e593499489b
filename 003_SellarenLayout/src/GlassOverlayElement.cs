/*
 * Layout element that overlays an image with an opacity and an optional fit.
 */
using System.Text.Json.Serialization;

namespace Sellaren.Layout;

public sealed record GlassOverlayElement : LayoutElement {
	public string Image { get; init; } = null;

	public double Opacity { get; init; } = 1.0;

	public ImageFit? Fit { get; init; } = null;
}
