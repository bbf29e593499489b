namespace Sellaren.Layout;

/// <summary>A 2D point on the glass plane.</summary>
public readonly record struct GlassPoint(double X, double Y);

/// <summary>One glass panel: its outline, angle, centre and width.</summary>
public sealed record GlassPanel(
    IReadOnlyList<GlassPoint> Hull,
    double AngleDegrees,
    double CentreX,
    double Width);
