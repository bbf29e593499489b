using System.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;

namespace Sellaren.Layout.Editing;

/// <summary>Masking one picture: bytes → bytes, records out (ADR-024, ADR-025).</summary>
public static class LitMaskPicture
{
    private const string MaskedSuffix = "-litmask";
    /// <summary>
    /// RGBA with Preserve keeps the alpha channel and leaves the colour under fully see-through
    /// pixels as it was, so the alpha that Apply leaves is written out as it stands.
    /// </summary>
    private static readonly PngEncoder PngRgbaEncoder = new() { ColorType = PngColorType.RgbWithAlpha, TransparentColorMode = PngTransparentColorMode.Preserve };

    public static (byte[] Png, LitMaskResult Result) Mask(byte[] litImage, byte[] unlitImage, LitMaskSettings settings, bool fromSolid)
    {
        ArgumentNullException.ThrowIfNull(litImage);
        ArgumentNullException.ThrowIfNull(unlitImage);
        ArgumentNullException.ThrowIfNull(settings);
        var (lit, width, height) = Decode(litImage);
        var (unlit, unlitWidth, unlitHeight) = Decode(unlitImage);
        var result = LitMask.Coverage(lit, width, height, unlit, unlitWidth, unlitHeight, settings);
        // Apply changes lit in place. That is fine here because the buffer came from this call's
        // own decode and is encoded straight after.
        LitMask.Apply(lit, width, height, result.Coverage, fromSolid);
        return (Encode(lit, width, height), result);
    }

    /// <summary>
    /// The ticked lamps composited over the frame — no file written, no settings saved:
    /// the teaching loop watches this and moves a slider until the answer looks right.
    /// </summary>
    public static LitMaskPreview Preview(byte[] litImage, byte[] unlitImage, LitMaskSettings settings, bool fromSolid)
    {
        ArgumentNullException.ThrowIfNull(litImage);
        ArgumentNullException.ThrowIfNull(unlitImage);
        ArgumentNullException.ThrowIfNull(settings);
        var (lit, width, height) = Decode(litImage);
        var (unlit, unlitWidth, unlitHeight) = Decode(unlitImage);
        return Preview(lit, width, height, unlit, unlitWidth, unlitHeight, settings, fromSolid);
    }

    /// <summary>
    /// The preview of a frame already in hand, so the settings window need not decode a file
    /// again on every change of the slider.
    /// </summary>
    public static LitMaskPreview Preview(byte[] lit, int width, int height, byte[] unlit, int unlitWidth, int unlitHeight, LitMaskSettings settings, bool fromSolid)
    {
        ArgumentNullException.ThrowIfNull(lit);
        ArgumentNullException.ThrowIfNull(unlit);

        // The mask is applied to a copy, so the caller's decoded frame stays as it was.
        var result = LitMask.Coverage(lit, width, height, unlit, unlitWidth, unlitHeight, settings);
        var masked = (byte[])lit.Clone();
        LitMask.Apply(masked, width, height, result.Coverage, fromSolid);

        // Shown over the unlit picture as it will stand.
        var composite = LitMask.Composite(masked, width, height, unlit, unlitWidth, unlitHeight);

        // The coverage as pixels an artist can look at: white is the lamps, dark the rest.
        var mask = new byte[width * height * 4];
        // Each grey is the alpha byte (offset 3 of a BGRA pixel) that Apply left in the masked
        // copy, not the raw coverage, so the picture also shows the effect of fromSolid.
        for (var i = 0; i < result.Coverage.Length; i++)
        {
            var shade = masked[(i * 4) + 3];
            var at = i * 4;
            mask[at] = shade;
            mask[at + 1] = shade;
            mask[at + 2] = shade;
            // Opaque, so the grey is seen as it is rather than blended with whatever lies under
            // the preview.
            mask[at + 3] = 255;
        }

        return new LitMaskPreview(composite, mask, width, height, result);
    }

    /// <summary>
    /// The picture with every used pixel fully coated — the solid arrangement. If it
    /// has nothing see-through in it to begin with, there is nothing to build a lighting
    /// layer from, and that is returned as nothing rather than as a copy.
    /// </summary>
    public static byte[]? Solid(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        var (bgra, width, height) = Decode(image);
        // MakeSolid coats bgra in place. A return of zero gives null; anything else encodes the
        // coated buffer.
        return LitMask.MakeSolid(bgra) == 0 ? null : Encode(bgra, width, height);
    }

    /// <summary>Whether the picture has any see-through pixels — the warning on the solid choice.</summary>
    public static bool HasSeeThrough(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        var (bgra, _, _) = Decode(image);
        return LitMask.HasSeeThrough(bgra);
    }

    public static (byte[] Bgra32, int Width, int Height) Decode(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Whatever the source format, the pixels come out as BGRA at four bytes each, which every
        // index of the form i * 4 + 3 in this file relies on to reach alpha. Data ImageSharp
        // cannot read throws rather than returning.
        using var loaded = Image.Load<Bgra32>(image);
        var bgra = new byte[loaded.Width * loaded.Height * 4];
        loaded.CopyPixelDataTo(bgra);
        return (bgra, loaded.Width, loaded.Height);
    }

    public static byte[] Encode(byte[] bgra, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        // bgra must hold width × height × 4 bytes in BGRA order, the layout Decode produces.
        using var image = Image.LoadPixelData<Bgra32>(bgra, width, height);
        using var stream = new MemoryStream();
        image.SaveAsPng(stream, PngRgbaEncoder);
        return stream.ToArray();
    }

    /// <summary>
    /// "G1_01_S2_base.png" → "G1_01_S2_base-litmask.png": the lit base wearing its overlay.
    /// A name that already carries the suffix keeps it once rather than twice.
    /// </summary>
    public static string MaskedFileName(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var stem = Path.GetFileNameWithoutExtension(path);
        // Matched without regard to case, so "Base-LITMASK.png" gives "Base-litmask.png", with the
        // suffix written once in lower case.
        if (stem.EndsWith(MaskedSuffix, StringComparison.OrdinalIgnoreCase))
        {
            stem = stem[..^MaskedSuffix.Length];
        }

        // A stem left empty, as from "-litmask.png", becomes "lit-litmask.png". The extension is
        // always .png, whatever came in.
        return $"{(stem.Length == 0 ? "lit" : stem)}{MaskedSuffix}.png";
    }

    /// <summary>
    /// Looks only at the stem, so "a-litmask.jpg" counts too. A null path is never a masked name.
    /// </summary>
    public static bool IsMaskedName(string? path)
        => path is not null && Path.GetFileNameWithoutExtension(path).EndsWith(MaskedSuffix, StringComparison.OrdinalIgnoreCase);
}

/// <summary>The same picture in the two forms the teaching needs (ADR-025).</summary>
public sealed record LitMaskPreview(byte[] Lit, byte[] Mask, int Width, int Height, LitMaskResult Result);
