/*
 * Holds a bundle path, display name and canvas aspect ratio as one immutable value.
 */
namespace Sellaren.Layout.Boards.Pluto6.Format.Modes;

public sealed record ArcadeCandidate(string BundlePath, string DisplayName, double CanvasAspect);
