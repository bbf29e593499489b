namespace Sellaren.Layout.Arcade;

/// <summary>Where an arcade grid sits across the work area.</summary>
public enum ArcadeAnchor
{
    Centre,
    Left,
    Right,
}
