namespace Sellaren.Core.Video;

/// <summary>How a video screen is mounted in the cabinet, so its raster is turned to read upright.</summary>
public enum VideoRotation
{
    /// <summary>Mounted as drawn.</summary>
    None,
    /// <summary>A quarter turn clockwise.</summary>
    Clockwise,
    /// <summary>A half turn.</summary>
    RotationUpSideDown,
    /// <summary>A quarter turn anticlockwise.</summary>
    AntiClockwise,

    Normal = None,
}
