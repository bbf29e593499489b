/*
 * Maps a rectangle in canvas coordinates onto the source image's pixel grid, given where an
 * element sits and how its image is fitted inside it. The result is clamped to the image and
 * rounded for use as crop bounds.
 */
using System;
using Windows.Graphics.Imaging;
using Sellaren.Layout;

namespace Sellaren.WinUI.Rendering;

public static class BitmapCropMapping
{
    /// <summary>
    /// Reads position, size and fit from the background element and passes them to the general
    /// overload.
    /// </summary>
    public static (int X, int Y, uint Width, uint Height) ToPixelRect(
        double canvasX,
        double canvasY,
        double canvasWidth,
        double canvasHeight,
        BackgroundElement background,
        uint pixelWidth,
        uint pixelHeight)
        => ToPixelRect(
            canvasX,
            canvasY,
            canvasWidth,
            canvasHeight,
            background.X,
            background.Y,
            background.Width,
            background.Height,
            background.Fit,
            pixelWidth,
            pixelHeight);

    public static (int X, int Y, uint Width, uint Height) ToPixelRect(
        double canvasX,
        double canvasY,
        double canvasWidth,
        double canvasHeight,
        double elementX,
        double elementY,
        double elementWidth,
        double elementHeight,
        ImageFit fit,
        uint pixelWidth,
        uint pixelHeight)
    {
        var srcW = (double)pixelWidth;
        var srcH = (double)pixelHeight;
        var (dstX, dstY, dstW, dstH) = DisplayedImageBounds(
            elementWidth, elementHeight, fit, srcW, srcH);

        // Subtracting the element origin and the image's offset inside it gives image-local
        // coordinates. For example, an element at (100,50) showing a 2000x1500 image drawn at
        // (0,0) with size 400x300 gives scale 5, and canvas rect (150,100,80,60) maps to
        // (250,250,400,300).
        var imgLeft = (canvasX - elementX) - dstX;
        var imgTop = (canvasY - elementY) - dstY;

        // A zero displayed size gives a scale of 0, which collapses the result to an empty
        // rectangle at the image origin.
        var scaleX = dstW > 0 ? srcW / dstW : 0;
        var scaleY = dstH > 0 ? srcH / dstH : 0;

        var x = imgLeft * scaleX;
        var y = imgTop * scaleY;
        var w = canvasWidth * scaleX;
        var h = canvasHeight * scaleY;

        // The origin is clamped into the image first, and then each size is limited to what
        // remains past it.
        x = Math.Clamp(x, 0, srcW);
        y = Math.Clamp(y, 0, srcH);
        w = Math.Clamp(w, 0, srcW - x);
        h = Math.Clamp(h, 0, srcH - y);

        return (
            (int)Math.Round(x),
            (int)Math.Round(y),
            (uint)Math.Round(w),
            (uint)Math.Round(h));
    }

    internal static (double X, double Y, double W, double H) DisplayedImageBounds(
        double elemW, double elemH, ImageFit fit, double srcW, double srcH)
        => PhotoAnchorGeometry.DisplayedImageBounds(elemW, elemH, fit, srcW, srcH);
}
