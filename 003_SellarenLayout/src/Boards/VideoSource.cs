namespace Sellaren.Layout.Boards;

/// <summary>
/// The video textures a board publishes, as a <see cref="VideoScreenElement.Source"/> names them.
/// A video board publishes one picture, its current frame, at index 0.
/// </summary>
public static class VideoSource
{
    /// <summary>A video board's monitor: the frame its video card last drew.</summary>
    public const int Monitor = 0;

    /// <summary>The plasma panel of an MPU4 plasma board: the frame its controller last drew.</summary>
    public const int Plasma = 0;
}
