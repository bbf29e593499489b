namespace Sellaren.Layout;

/// <summary>The outline a lamp is drawn in. <see cref="Round"/> is <see cref="Circle"/>.</summary>
public enum LampShape
{
    Rectangle,
    Circle,
    Ellipse,
    /// <summary>A round bulb behind its own picture.</summary>
    Bulb,
    Flat,
    Ring,
    /// <summary>A flat panel, the shape legacy layouts fall back to.</summary>
    Panel,
    /// <summary>A cut acrylic profile, lit from its edge.</summary>
    AcrylicProfile,
    Diamond,
    Hexagon,
    TriangleLeft,
    TriangleRight,
    TriangleUp,
    TriangleDown,
    Round = Circle,
}
