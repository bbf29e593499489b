/*
 * Turns a detail level name into a cap on the decoded longest side, and then into reduced decode
 * dimensions. Normalise feeds Headroom and Limit to get the cap, and Fit applies it; a cap of 0 or
 * a null size means decode at native size.
 */
using System.Collections.Generic;
using System.Linq;

namespace Sellaren.WinUI.Rendering;

public static class ArtworkDecodePlan
{
    public static readonly IReadOnlyList<string> Details = new[] { DetailScreen, DetailZoom, DetailFull };

    public const string DetailScreen = "screen";
    public const string DetailZoom = "zoom";
    public const string DetailFull = "full";
    public const string DefaultDetail = DetailZoom;

    public const int FallbackScreenLongestSide = 3840;

    public static string Normalise(string? detail)
    {
        // Matching ignores case and the result is lowercased, so "Zoom" becomes "zoom"; null or
        // any unknown name falls back to zoom.
        return detail is not null && Details.Contains(detail, System.StringComparer.OrdinalIgnoreCase)
            ? detail.ToLowerInvariant()
            : DefaultDetail;
    }

    public static double Headroom(string detail) => Normalise(detail) switch
    {
        DetailScreen => 1.0,
        DetailFull => 0.0,
        _ => 2.0
    };

    public static int Limit(int screenLongestSide, string detail)
    {
        var headroom = Headroom(detail);
        // Full detail has no cap, and a limit of 0 makes Fit return null.
        if (headroom <= 0) return 0;

        // A zero or negative screen size uses 3840; zoom on a 2560 screen gives 5120.
        var screen = screenLongestSide > 0 ? screenLongestSide : FallbackScreenLongestSide;
        return (int)System.Math.Round(screen * headroom);
    }

    public static (int Width, int Height)? Fit(int nativeWidth, int nativeHeight, int limit)
    {
        if (limit <= 0 || nativeWidth <= 0 || nativeHeight <= 0) return null;

        var longest = System.Math.Max(nativeWidth, nativeHeight);
        // An image already within the cap needs no resize. Otherwise 8000x6000 with limit 5120
        // scales by 0.64 to 5120x3840, and each side stays at least 1.
        if (longest <= limit) return null;

        var scale = limit / (double)longest;
        return (
            System.Math.Max(1, (int)System.Math.Round(nativeWidth * scale)),
            System.Math.Max(1, (int)System.Math.Round(nativeHeight * scale)));
    }

    public static (int Width, int Height)? AsDrawnBox(
        Sellaren.Layout.ImageFit fit,
        (int Width, int Height)? native)
    {
        // Only Stretch with a positive native size returns a box.
        if (fit != Sellaren.Layout.ImageFit.Stretch
            || native is not { Width: > 0, Height: > 0 })
        {
            return null;
        }

        return native;
    }
}
