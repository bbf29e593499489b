/*
 * Tests picture detection on generated images. `LitMaskPicture.Mask` compares a lit and an unlit
 * photo of the same board to cut out the lamp that lit. `GlassDetector.Detect` finds the saturated
 * glass panel inside a striped, textured grey cabinet. Pixels are built by hand so the expected
 * regions are known exactly.
 */
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Sellaren.Tests.Layout;

public class PictureDetectionTests
{
    /// <summary>
    /// Fills a width-by-height RGBA image with the colour the callback gives for each pixel and
    /// returns it encoded as PNG.
    /// </summary>
    private static byte[] Png(int width, int height, Func<int, int, Rgba32> colour)
    {
        using var image = new Image<Rgba32>(width, height);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                image[x, y] = colour(x, y);
            }
        }

        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    [Fact]
    public void LitMaskKeepsTheLampThatLitAndClearsTheBoardAroundIt()
    {
        var board = new Rgba32(30, 30, 40);
        // The lamp is a 20 by 20 square, 400 pixels, which is why the lamp pixel count is checked
        // within 300 to 500.
        bool InLamp(int x, int y) => x is >= 20 and < 40 && y is >= 20 and < 40;
        var unlit = Png(60, 60, (_, _) => board);
        var lit = Png(60, 60, (x, y) => InLamp(x, y) ? new Rgba32(255, 230, 60) : board);

        // With `fromSolid` false, the mask is worked out from the two pictures.
        var (png, result) = LitMaskPicture.Mask(lit, unlit, LitMaskSettings.Default, fromSolid: false);

        Assert.InRange(result.LampPixels, 300, 500);
        Assert.False(result.IsEmpty || result.IsNearlyAll);
        var (bgra, width, _) = LitMaskPicture.Decode(png);
        // The decoded pixels are 4 bytes each with alpha at offset 3; pixel (30,30) inside the
        // lamp is opaque and pixel (2,2) on the board is cleared.
        Assert.Equal(255, bgra[(30 * width + 30) * 4 + 3]);
        Assert.Equal(0, bgra[(2 * width + 2) * 4 + 3]);

        // Two identical pictures give an empty result, since nothing lit.
        var (_, nothing) = LitMaskPicture.Mask(unlit, unlit, LitMaskSettings.Default, fromSolid: false);
        Assert.True(nothing.IsEmpty);
    }

    [Fact]
    public void GlassIsFoundAsTheSaturatedPanelInsideATexturedCabinet()
    {
        const int Width = 560, Height = 400;
        // The glass is 280 by 150, so its centre x is (140 + 420) / 2 = 280, within the checked
        // 270 to 290.
        bool InGlass(int x, int y) => x is >= 140 and < 420 && y is >= 100 and < 250;
        var bgra = new byte[Width * Height * 4];
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                // Stripes alternate every two columns over the whole picture, so both the cabinet
                // and the glass are textured; only the glass is saturated red.
                bool stripe = (x / 2) % 2 == 0;
                (byte r, byte g, byte b) = InGlass(x, y)
                    ? (stripe ? (byte)255 : (byte)140, (byte)0, (byte)0)
                    : stripe ? ((byte)200, (byte)200, (byte)200) : ((byte)90, (byte)90, (byte)90);
                int at = (y * Width + x) * 4;
                (bgra[at], bgra[at + 1], bgra[at + 2], bgra[at + 3]) = (b, g, r, 255);
            }
        }

        // The row stride is passed separately and equals width times 4 here, since the rows are
        // packed.
        var panel = Assert.Single(GlassDetector.Detect(bgra, Width, Height, Width * 4));
        Assert.InRange(panel.CentreX, 270, 290);
        Assert.InRange(panel.Width, 260, 300);

        // An all-black picture yields no panel.
        Assert.Empty(GlassDetector.Detect(new byte[Width * Height * 4], Width, Height, Width * 4));
    }
}
