namespace Sellaren.Layout.Editing;

/// <summary>
/// What the tool found in the two pictures, and how sure it is of that.
/// The coverage runs 0..255 rather than being a yes/no picture, because the
/// edge of a lamp is never a hard line — cutting it there is what leaves the
/// ragged halo around the light that the artist was complaining about.
/// </summary>
/// <param name="LampPixels">How many pixels are confidently a lamp — the number the warnings are about.</param>
public sealed record LitMaskResult(byte[] Coverage, int Width, int Height, int LampPixels)
{
    /// <summary>
    /// A zero area gives 0 rather than a division by zero. For example, 970 lamp pixels out of
    /// 1,000 give 0.97, which is already enough for IsNearlyAll.
    /// </summary>
    public double LampShare => Width * Height == 0 ? 0 : (double)LampPixels / (Width * Height);

    /// <summary>True when no lamp was found at all — the silent failure of the first version.</summary>
    public bool IsEmpty => LampPixels == 0;

    /// <summary>True when nearly every pixel was called a lamp — the LED glow leaking through the lit lens.</summary>
    public bool IsNearlyAll => LampShare >= 0.97;
}
