using System;

namespace Sellaren.Layout;

/// <summary>
/// Recognises a legacy image-button rect whose inset is the historical scalable fit. Such a
/// layout shipped before <see cref="ImageButtonFit"/> existed; when a sprite changes and the
/// rect is re-authored to match, we promote it so it keeps scaling rather than every saved
/// layout silently gaining a 22×11 gap that would need hand-editing back out.
/// </summary>
public static class ImageButtonFitDetector
{
    // The legacy image button: padding 22px/11px, min-width 64px (border-box).
    public const double LegacyPaddingX = 22.0;
    public const double LegacyPaddingY = 11.0;
    /// <summary>
    /// The minimum width is border-box, so a box narrower than 64 still laid its sprite out as if
    /// it were 64 wide. That is why Classify applies Math.Max before subtracting the padding.
    /// </summary>
    public const double LegacyMinWidth = 64.0;

    /// <summary>Declared fit wins; otherwise classify the rect against the sprite.</summary>
    public static ImageButtonFit Resolve(
        ImageButtonFit? declared, double boxWidth, double boxHeight,
        int spriteWidth, int spriteHeight, double assetScale = 1.0)
    {
        // A declared fit, even Exact, is never reclassified.
        return declared ?? Classify(boxWidth, boxHeight, spriteWidth, spriteHeight, assetScale);
    }

    /// <summary>
    /// Classify a rect whose fit was never declared. Conservative: only the exact legacy padded
    /// formula (with small rounding slack) counts; anything else is treated as exact so a buyer's
    /// hand-tuned inset or outline is never silently converted to full-bleed.
    /// </summary>
    public static ImageButtonFit Classify(
        double boxWidth, double boxHeight,
        int spriteWidth, int spriteHeight, double assetScale = 1.0)
    {
        // Input that cannot be measured is treated as Exact, in line with the conservative rule.
        if (spriteWidth <= 0 || spriteHeight <= 0 ||
            !double.IsFinite(boxWidth) || !double.IsFinite(boxHeight) ||
            !double.IsFinite(assetScale) || assetScale <= 0)
        {
            return ImageButtonFit.Exact;
        }

        double sw = spriteWidth * assetScale;
        double sh = spriteHeight * assetScale;

        // For a 100×43 box the expected sprite is 78×32. For a 50-wide box it is 64−22 = 42 wide,
        // not 28.
        double expectedW = Math.Max(LegacyMinWidth, boxWidth) - LegacyPaddingX;
        double expectedH = boxHeight - LegacyPaddingY;
        // A box no bigger than the padding leaves no room for a padded sprite, so it cannot be
        // legacy.
        if (expectedW <= 0 || expectedH <= 0)
        {
            return ImageButtonFit.Exact;
        }

        // Stretched full-bleed is an obvious mismatch; compare against it first for clarity.
        double stretchedErr = Math.Abs(boxWidth - sw) + Math.Abs(boxHeight - sh);
        double legacyErr = Math.Abs(expectedW - sw) + Math.Abs(expectedH - sh);

        // Tolerance scales with size so we tolerate rounding without matching arbitrary
        // buyer padding: at least 8 pixels, otherwise 6% of the sprite's width plus height.
        double tol = Math.Max(8.0, 0.06 * (sw + sh));

        // Legacy must strictly beat stretched; a tie goes to Exact. Example: a 78×32 sprite in a
        // 100×43 box gives legacyErr 0 and stretchedErr 33, against a tolerance of max(8, 6.6) =
        // 8, so it is LegacyPadded.
        if (legacyErr < stretchedErr && legacyErr <= tol)
        {
            return ImageButtonFit.LegacyPadded;
        }

        return ImageButtonFit.Exact;
    }
}
