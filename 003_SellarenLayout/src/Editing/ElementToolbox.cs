using System;
using System.Collections.Generic;
using System.Linq;
using Sellaren.Core.Buttons;

namespace Sellaren.Layout.Editing
{
    /// <summary>
    /// One placeable element type.
    /// </summary>
    /// <param name="Label">What the toolbox button reads.</param>
    /// <param name="Create">
    /// A fresh element at its natural size, positioned nowhere — see
    /// <see cref="ElementToolbox"/> for how to place one.
    /// </param>
    public sealed record ElementTool(string Label, Func<LayoutElement> Create);

    /// <summary>
    /// The editor's placeable element types and the rule for where a tool's
    /// element lands.
    /// </summary>
    public static class ElementToolbox
    {
        /// <summary>
        /// Every placeable element type the editor's toolbox exposes, in
        /// display order.
        /// </summary>
        /// <remarks>
        /// <paramref name="elements"/> and <paramref name="workingBoard"/> are
        /// read by the Reel tool, <paramref name="canvas"/> (the canvas's
        /// current width and height) by the two full-canvas tools.
        /// </remarks>
        public static IReadOnlyList<ElementTool> Tools(
            Func<IEnumerable<LayoutElement>> elements,
            Func<int> workingBoard,
            Func<(double Width, double Height)> canvas)
        {
            ArgumentNullException.ThrowIfNull(elements);
            ArgumentNullException.ThrowIfNull(workingBoard);
            ArgumentNullException.ThrowIfNull(canvas);
            // Each Create calls the delegates when it runs, not when this list is built. A tool
            // therefore sees the elements, board and canvas size current at the moment it is used,
            // and it returns a new element on every call. Coin slot and Note slot build
            // ButtonElement just as Button does, and both price tools build PriceOfPlayElement, so
            // ElementFormat treats each group as one kind.
            return
            [
                new ElementTool("Button", () => new ButtonElement { Width = 100, Height = 56, Button = CabinetButton.Start, Caption = "BUTTON" }),
                new ElementTool("Lamp", () => new LampElement { Width = 24, Height = 24, Lamp = new LampBinding(17) }),
                new ElementTool("RGB LED", ElementDefaults.RgbLed),
                new ElementTool("Reel", () => ElementDefaults.Reel(elements(), workingBoard())),
                new ElementTool("Display", () => new SegmentDisplayElement { Width = 130, Height = 56, Channel = 15, Digits = 4 }),
                new ElementTool("Coin slot", () => new ButtonElement { Width = 64, Height = 40, Coin = Sellaren.Core.Money.CoinDenomination.TenPence }),
                new ElementTool("Note slot", () => new ButtonElement { Width = 64, Height = 40, Note = Sellaren.Core.Money.NoteDenomination.Twenty }),
                new ElementTool("Hopper", () => new HopperIndicatorElement { Width = 24, Height = 24 }),
                new ElementTool("Payout tray", () => new PayoutChuteElement { Width = 150, Height = 220 }),
                new ElementTool("Image", () => new StaticImageElement { Width = 120, Height = 80 }),
                new ElementTool("Text", () => new TextLabelElement { Width = 120, Height = 24, Text = "Text", FontSize = 14 }),
                new ElementTool("Price of play", () => new PriceOfPlayElement { Width = 120, Height = 24, Format = "{0} play {1}%", FontSize = 14 }),
                new ElementTool("Price sticker", () => new PriceOfPlayElement { Width = 54, Height = 68, Style = PriceOfPlayStyle.Sticker }),
                new ElementTool("Credit meter", () => new StatsPanelElement { Width = 280, Height = 90, Kind = StatsPanelKind.CreditMeter }),
                new ElementTool("Win bank", () => new StatsPanelElement { Width = 280, Height = 90, Kind = StatsPanelKind.WinBank }),
                new ElementTool("Alpha display", ElementDefaults.AlphaDisplay),
                new ElementTool("LED display", ElementDefaults.LampSegmentDisplay),
                new ElementTool("Credit readout", () => ElementDefaults.MoneyReadout(MoneyReadoutSource.Credit)),
                new ElementTool("Bank readout", () => ElementDefaults.MoneyReadout(MoneyReadoutSource.Bank)),
                new ElementTool("Meter", ElementDefaults.Meter),
                new ElementTool("Prize card", ElementDefaults.PrizeCard),
                new ElementTool("Video screen", ElementDefaults.VideoScreen),
                new ElementTool("Background", () => { var (width, height) = canvas(); return new BackgroundElement { Width = width, Height = height }; }),
                new ElementTool("Glass overlay", () => { var (width, height) = canvas(); return new GlassOverlayElement { Width = width, Height = height }; })
            ];
        }

        /// <summary>
        /// A copy of <paramref name="template"/> at (<paramref name="x"/>,
        /// <paramref name="y"/>), kept on the <paramref name="canvasWidth"/>
        /// x <paramref name="canvasHeight"/> canvas, with a fresh
        /// <see cref="LayoutElement.Id"/> and — when <paramref name="board"/>
        /// names one — a new <see cref="LayoutElement.BoardIndex"/>;
        /// <c>null</c> leaves the template's own.
        /// </summary>
        /// <remarks>
        /// The position argument is the top-left corner. An element larger
        /// than the canvas is placed at zero on that axis.
        /// </remarks>
        public static LayoutElement Place(
            LayoutElement template, double x, double y, double canvasWidth, double canvasHeight, int? board)
        {
            ArgumentNullException.ThrowIfNull(template);
            // The upper bound is floored at zero because Math.Clamp throws when its minimum
            // exceeds its maximum, which an element wider or taller than the canvas would cause.
            // Example: on a canvas 800 wide, a 100-wide element at x 750 lands at X 700, and a
            // 900-wide element lands at X 0. The fresh Id means a placed copy never shares the
            // template's id.
            return template with
            {
                Id = ElementId.New(),
                X = Math.Clamp(x, 0.0, Math.Max(0.0, canvasWidth - template.Width)),
                Y = Math.Clamp(y, 0.0, Math.Max(0.0, canvasHeight - template.Height)),
                BoardIndex = board ?? template.BoardIndex
            };
        }

        /// <summary>
        /// A copy of <paramref name="template"/> centred on the canvas, placed
        /// through <see cref="Place"/>.
        /// </summary>
        public static LayoutElement PlaceCentred(
            LayoutElement template, double canvasWidth, double canvasHeight, int? board)
        {
            ArgumentNullException.ThrowIfNull(template);
            // Example: an 800x600 canvas and a 100x56 element give (350, 272). An oversized
            // element gives a negative centre, which Place clamps to zero.
            return Place(template, (canvasWidth - template.Width) / 2.0, (canvasHeight - template.Height) / 2.0, canvasWidth, canvasHeight, board);
        }
    }
}
