namespace Sellaren.Layout.Editing;

/// <summary>
/// Where a dragged selection is caught by the alignment guides and centers, and which guide
/// lines to tell the canvas to draw for it.
/// </summary>
public readonly record struct GuideSnap(
	double X,
	double Y,
	double? VerticalLine,
	double? HorizontalLine);
