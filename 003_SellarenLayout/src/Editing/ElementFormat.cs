/*
 * Implements a format painter over layout element records. Apply copies one element's appearance
 * fields onto a `with` copy of another element of the same concrete type, and the target keeps its
 * own position, size and identity. PaintSelection walks a list of targets and skips the source
 * itself and any target of a different type. It paints the rest through Apply, adds the source's
 * width and height, and reports each result with its index so a caller can put it back in place.
 * ApplyGlow is a narrower paint that moves only the bloom and halo settings, and it crosses
 * between lamps and buttons. No method keeps state or writes to its inputs.
 */
using System;
using System.Collections.Generic;

namespace Sellaren.Layout.Editing
{
    /// <summary>
    /// Format-painter logic for the editor.
    /// </summary>
    public static class ElementFormat
    {
        /// <summary>
        /// The paintable, non-geometric parts of <paramref name="src"/>
        /// copied onto a modified copy of <paramref name="dst"/>, returned as
        /// a new value. When the two are not the same element type,
        /// <paramref name="dst"/> comes back unchanged.
        /// </summary>
        public static LayoutElement Apply(LayoutElement src, LayoutElement dst) => (src, dst) switch
        {
            (BackgroundElement s, BackgroundElement d) => d with { Colour = s.Colour, Fit = s.Fit },
            (StaticImageElement s, StaticImageElement d) => d with { Fit = s.Fit },
            (GlassOverlayElement s, GlassOverlayElement d) => d with { Fit = s.Fit, Opacity = s.Opacity },
            (ButtonElement s, ButtonElement d) => d with
            {
                FontSize = s.FontSize, FontFamily = s.FontFamily, FontBold = s.FontBold,
                LitColour = s.LitColour, DimColour = s.DimColour, LitTextColour = s.LitTextColour,
                TextColour = s.TextColour, BorderColour = s.BorderColour, CornerRadius = s.CornerRadius,
                BloomRadius = s.BloomRadius, GlowColour = s.GlowColour, HaloOpacity = s.HaloOpacity,
            },
            (LampElement s, LampElement d) => d with
            {
                Shape = s.Shape, Backlit = s.Backlit, FontSize = s.FontSize, FontFamily = s.FontFamily,
                OnColour = s.OnColour, OffColour = s.OffColour, OnTextColour = s.OnTextColour,
                OffTextColour = s.OffTextColour, BorderColour = s.BorderColour,
                BorderThickness = s.BorderThickness, NoOutline = s.NoOutline, CornerRadius = s.CornerRadius,
                MixColours = s.MixColours, ColourFadeMs = s.ColourFadeMs, Overlay = s.Overlay,
                BloomRadius = s.BloomRadius, GlowColour = s.GlowColour, HaloOpacity = s.HaloOpacity,
            },
            (ReelElement s, ReelElement d) => d with
            {
                SymbolsInView = s.SymbolsInView, SymbolOffset = s.SymbolOffset, SymbolFit = s.SymbolFit,
                Orientation = s.Orientation, Reversed = s.Reversed, Style = s.Style,
                DiscPointerDegrees = s.DiscPointerDegrees, DiscAnticlockwise = s.DiscAnticlockwise,
                Artwork = s.Artwork, ShowPayline = s.ShowPayline, ShowDiagnostics = s.ShowDiagnostics,
                CornerRadius = s.CornerRadius, FrameColour = s.FrameColour, WindowColour = s.WindowColour,
                PaylineColour = s.PaylineColour,
            },
            (SegmentDisplayElement s, SegmentDisplayElement d) => d with
            {
                Bezel = s.Bezel, BackgroundColour = s.BackgroundColour, LitColour = s.LitColour,
                UnlitColour = s.UnlitColour, Style = s.Style, FontSize = s.FontSize, FontFamily = s.FontFamily,
                CharacterSpacing = s.CharacterSpacing, BorderColour = s.BorderColour,
                CornerRadius = s.CornerRadius,
            },
            (AlphaDisplayElement s, AlphaDisplayElement d) => d with
            {
                FontSize = s.FontSize, FontFamily = s.FontFamily, CharacterSpacing = s.CharacterSpacing,
                GlassColour = s.GlassColour, BorderColour = s.BorderColour, GlowColour = s.GlowColour,
                CornerRadius = s.CornerRadius, Segments = s.Segments,
            },
            (LampSegmentDisplayElement s, LampSegmentDisplayElement d) => d with
            {
                GlassColour = s.GlassColour, BorderColour = s.BorderColour, GlowColour = s.GlowColour,
                CornerRadius = s.CornerRadius,
            },
            (HopperIndicatorElement s, HopperIndicatorElement d) => d with { ActiveColour = s.ActiveColour, IdleColour = s.IdleColour },
            (TextLabelElement s, TextLabelElement d) => d with
            {
                FontSize = s.FontSize, Colour = s.Colour, FontFamily = s.FontFamily, Bold = s.Bold,
                Weight = s.Weight, Italic = s.Italic, Align = s.Align, VerticalAlign = s.VerticalAlign,
                CharacterSpacing = s.CharacterSpacing, Wrap = s.Wrap, BackgroundColour = s.BackgroundColour,
                BorderColour = s.BorderColour, BorderThickness = s.BorderThickness, CornerRadius = s.CornerRadius,
            },
            (MoneyReadoutElement s, MoneyReadoutElement d) => d with
            {
                FontSize = s.FontSize, FontFamily = s.FontFamily, Colour = s.Colour, Align = s.Align,
                BackgroundColour = s.BackgroundColour, BorderColour = s.BorderColour,
                BorderThickness = s.BorderThickness, CornerRadius = s.CornerRadius,
            },
            (PayoutChuteElement s, PayoutChuteElement d) => d with
            {
                CoinDiameter = s.CoinDiameter, Finish = s.Finish, ShowTray = s.ShowTray,
                TrayColour = s.TrayColour, CoinBrightness = s.CoinBrightness, Weathering = s.Weathering,
            },
            (PrizeCardElement s, PrizeCardElement d) => d with
            {
                ShowCaption = s.ShowCaption, PanelColour = s.PanelColour, AwardColour = s.AwardColour,
                CaptionColour = s.CaptionColour, BorderColour = s.BorderColour, CornerRadius = s.CornerRadius,
            },
            (VideoScreenElement s, VideoScreenElement d) => d with
            {
                Fit = s.Fit, Rotation = s.Rotation, ScreenColour = s.ScreenColour, BezelColour = s.BezelColour,
                BezelThickness = s.BezelThickness, CornerRadius = s.CornerRadius,
            },
            (PriceOfPlayElement s, PriceOfPlayElement d) => d with
            {
                Style = s.Style, FontSize = s.FontSize, Colour = s.Colour, FontFamily = s.FontFamily,
                Bold = s.Bold, Align = s.Align, StickerFill = s.StickerFill,
                StickerTextColour = s.StickerTextColour, BorderColour = s.BorderColour,
                BorderThickness = s.BorderThickness,
            },
            (StatsPanelElement s, StatsPanelElement d) => d with
            {
                Style = s.Style, ShowCaption = s.ShowCaption, LedStyle = s.LedStyle,
                BackgroundColour = s.BackgroundColour, LitColour = s.LitColour, UnlitColour = s.UnlitColour,
            },
            _ => dst,
        };

        /// <summary>
        /// Whether a paint from <paramref name="src"/> has anywhere sensible
        /// to land on <paramref name="dst"/> — the same concrete element
        /// type, nothing smarter.
        /// </summary>
        public static bool IsLike(LayoutElement src, LayoutElement dst)
        {
            // These checks run before GetType, which would otherwise fail on null with a
            // NullReferenceException instead of an ArgumentNullException naming the parameter.
            ArgumentNullException.ThrowIfNull(src);
            ArgumentNullException.ThrowIfNull(dst);
            // Exact runtime types are compared. An instance of a derived type therefore counts as
            // unlike its base here, even though Apply's type patterns would still match it.
            return src.GetType() == dst.GetType();
        }

        /// <summary>
        /// What <see cref="Apply"/> would produce for each of
        /// <paramref name="targets"/> that <paramref name="src"/> can paint
        /// at all, as (index into <paramref name="targets"/>, result) pairs.
        /// Each painted result also takes the source's width and height.
        /// </summary>
        /// <remarks>
        /// <para>
        /// A target with the source's own (non-empty) id is skipped.
        /// </para>
        /// <para>
        /// <paramref name="unlikeCount"/> is the number of targets skipped
        /// for being a different element type.
        /// </para>
        /// </remarks>
        public static IReadOnlyList<(int Index, LayoutElement Element)> PaintSelection(
            LayoutElement src, IReadOnlyList<LayoutElement> targets, out int unlikeCount)
        {
            ArgumentNullException.ThrowIfNull(src);
            ArgumentNullException.ThrowIfNull(targets);

            // The loop runs forward, so results come out in ascending target index.
            List<(int, LayoutElement)> painted = [];
            // An out parameter must be assigned on every path, and resetting it here makes the
            // count describe this call only.
            unlikeCount = 0;
            for (int i = 0; i < targets.Count; i++)
            {
                LayoutElement target = targets[i];
                // This skip applies only when the source has a real id. For example, if the source
                // has id "a7" and also sits in the selected targets, that entry is passed over and
                // not counted as unlike. With a null or empty source id, nothing is skipped on id.
                if (!string.IsNullOrEmpty(src.Id) && string.Equals(src.Id, target.Id, StringComparison.Ordinal))
                    continue;
                // A target skipped for sharing the source's id never reaches this test, so it is
                // not added to unlikeCount.
                if (!IsLike(src, target))
                {
                    // The caller can use this count to report how many selected elements the paint
                    // could not reach.
                    unlikeCount++;
                    continue;
                }

                // Apply keeps the target's size, so the size override must come after it. For
                // example, painting a 100x56 button onto an 80x40 button at (10, 20) gives a
                // 100x56 button at (10, 20) with the source's colours and fonts.
                painted.Add((i, Apply(src, target) with { Width = src.Width, Height = src.Height }));
            }
            // Indices point into targets, not into this list. When nothing matches, the list is
            // empty and unlikeCount may still be non-zero.
            return painted;
        }

        /// <summary>
        /// Whether <paramref name="element"/> takes the shared bloom/halo
        /// settings (<see cref="LampElement"/> and <see cref="ButtonElement"/>
        /// only).
        /// </summary>
        public static bool HasGlow(LayoutElement element) => element is LampElement or ButtonElement;

        /// <summary>
        /// Copies <paramref name="src"/>'s bloom settings onto
        /// <paramref name="dst"/>, only when both are <see cref="LampElement"/>
        /// or <see cref="ButtonElement"/>; otherwise <paramref name="dst"/>
        /// comes back unchanged.
        /// </summary>
        public static LayoutElement ApplyGlow(LayoutElement src, LayoutElement dst)
        {
            // If the source has no glow settings, the target comes back untouched. Without this
            // return, a lamp or button target would have its bloom, glow colour and halo cleared
            // to null.
            if (!HasGlow(src))
                return dst;
            (double? bloom, string? colour, double? halo) = src switch
            {
                LampElement l => (l.BloomRadius, l.GlowColour, l.HaloOpacity),
                ButtonElement b => (b.BloomRadius, b.GlowColour, b.HaloOpacity),
                _ => (null, null, null),
            };
            // The match is on the target's type alone, so a lamp's glow can go onto a button and
            // the reverse. Null values are copied as they are. For example, a lamp with
            // BloomRadius 12, no GlowColour and HaloOpacity 0.4 gives a button with 12, null and
            // 0.4. Any other target type is returned as given.
            return dst switch
            {
                LampElement l => l with { BloomRadius = bloom, GlowColour = colour, HaloOpacity = halo },
                ButtonElement b => b with { BloomRadius = bloom, GlowColour = colour, HaloOpacity = halo },
                _ => dst,
            };
        }
    }
}
