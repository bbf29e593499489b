using System;
using System.Collections.Generic;
using System.Linq;

namespace Sellaren.Layout.Boards.Pluto6.Editing;

using Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// Builds a first-run layout from what a bare ROM provides, rather than asking for one.
/// </summary>
/// <remarks>
/// A bare ROM carries logic and data, so a layout it gets cannot be authored ahead of
/// time. The scaffold puts a backdrop, the readout, the amount display, one window per
/// reel and a pad per coin, note and input onto the canvas, so there is something to
/// edit straight away.
/// </remarks>
public static class LayoutScaffold
{
    // The numbers are this engine's own, kept here rather than on the elements
    // because they are layout policy.

    private const double Margin = 24;

    private const double Gap = 12;

    private const double ButtonWidth = 120;

    private const double ButtonHeight = 72;

    private const double CoinWidth = 160;

    private const double CoinHeight = 44;

    private const double ReelWidth = 168;

    private const double ReelHeight = 306;

    private const double LedWidth = 300;

    private const double LedHeight = 56;

    private const double VfdHeight = 70;

    /// <summary>
    /// Values are in pence. 10 is captioned "10p", 100 "£1", 200 "£2".
    /// </summary>
    private static readonly int[] CoinDenominations = [10, 20, 50, 100, 200];

    private static readonly int[] NoteDenominations = [500, 1000, 2000];

    private const string SurfaceBrush = "CabinetSurfaceBrush";

    private const int BankDigits = 4;

    /// <summary>
    /// Whole pounds drop the pence, and the format pads to two digits: 150 gives "£1.50", 105 gives
    /// "£1.05".
    /// </summary>
    private static string PenceCaption(int pence) =>
        pence < 100 ? $"{pence}p" : pence % 100 == 0 ? $"£{pence / 100}" : $"£{pence / 100}.{pence % 100:00}";

    /// <summary>Lays the elements of a fresh layout out, back to front.</summary>
    /// <param name="canvasWidth">the logical width to fit into; wraps onto a further row rather than spilling past it.</param>
    /// <param name="canvasHeight">the logical height. Nothing is clipped to it, only positioned against it.</param>
    /// <param name="inputs">the standard inputs worth a pad.</param>
    /// <param name="reelIndices">one reel window per index.</param>
    /// <param name="ledDigits">
    /// the amount display's digit count. A multiple of four wider than that splits into
    /// four-digit banks; four or less, or one that is not a multiple of four, is a single
    /// display, and zero or less is none.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="inputs"/> or <paramref name="reelIndices"/> is <see langword="null"/>.</exception>
    public static IReadOnlyList<LayoutElement> Build(
        double canvasWidth,
        double canvasHeight,
        IReadOnlyList<ScaffoldInput> inputs,
        IReadOnlyList<int> reelIndices,
        int ledDigits)
    {
        // A zero or negative canvas size throws.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(canvasWidth, 0d);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(canvasHeight, 0d);

        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(reelIndices);

        // The backdrop comes first, at index 0, so it paints behind everything added after it.
        var elements = new List<LayoutElement>(BuildEmpty(canvasWidth, canvasHeight));

        // The amount display under the readout, then the reels, then the instruments.
        // Each row wraps onto another rather than running off the canvas.
        var top = Margin + VfdHeight + Gap;
        // The first row starts at 24 + 70 + 12 = 106, just below the readout.
        top = AddLedBanks(elements, canvasWidth, ledDigits, top);

        top = Flow(
            elements,
            canvasWidth,
            ReelWidth,
            ReelHeight,
            top,
            reelIndices.Select(index => (LayoutElement)new ReelWindowElement
            {
                Id = ElementId.FromKey($"scaffold:reel:{index}"),
                Name = $"Reel {index}",
                ReelIndex = index,
                VisibleRows = 3,
                ShowPayline = true,
                CornerRadius = 8
            }));

        // Coins and notes share one flow, so the notes carry on along the last coin row.
        top = Flow(
            elements,
            canvasWidth,
            CoinWidth,
            CoinHeight,
            top,
            CoinDenominations
                .Select(pence => (LayoutElement)new ButtonElement
                {
                    Id = ElementId.FromKey($"scaffold:coin:{pence}"),
                    Name = $"Coin {PenceCaption(pence)}",
                    CoinPence = pence,
                    Caption = PenceCaption(pence),
                    FontSize = 13,
                    CornerRadius = 6
                })
                .Concat(NoteDenominations.Select(pence => (LayoutElement)new ButtonElement
                {
                    Id = ElementId.FromKey($"scaffold:note:{pence}"),
                    Name = $"Note {PenceCaption(pence)}",
                    NotePence = pence,
                    Caption = PenceCaption(pence) + " NOTE",
                    FontSize = 13,
                    CornerRadius = 6
                })));

        // The return value is unused because nothing flows after the input pads.
        Flow(
            elements,
            canvasWidth,
            ButtonWidth,
            ButtonHeight,
            top,
            inputs.Select(input => (LayoutElement)new ButtonElement
            {
                Id = ElementId.FromKey($"scaffold:button:{input.Input}"),
                Name = input.Caption,
                Input = input.Input,
                Caption = input.Caption,
                FontSize = 13,
                CornerRadius = 6
            }));

        return elements;
    }

    /// <summary>Writes the amount display out, one bank per strip above four digits.</summary>
    /// <returns>the top the next row lands at.</returns>
    private static double AddLedBanks(List<LayoutElement> elements, double canvasWidth, int ledDigits, double top)
    {
        // Zero or negative digit counts add no display and leave the next row where it was.
        if (ledDigits <= 0)
        {
            return top;
        }

        // Only whole four-digit banks split: an odd width would have no bank
        // boundary to split on at all.
        var banks = ledDigits > BankDigits && ledDigits % BankDigits == 0 ? ledDigits / BankDigits : 1;

        // 8 digits give 2 banks and 12 give 3. 4, 6 and 10 give a single display.
        if (banks == 1)
        {
            return Flow(
                elements,
                canvasWidth,
                LedWidth,
                LedHeight,
                top,
                [new LedDisplayElement { Id = ElementId.FromKey("scaffold:led:amount"), Name = "Amount display", Digits = ledDigits }]);
        }

        return Flow(
            elements,
            canvasWidth,
            LedWidth,
            LedHeight,
            top,
            Enumerable.Range(0, banks).Select(bank =>
            {
                // Bank 1 starts at offset 4 and is named "LED digits 5-8".
                var offset = bank * BankDigits;

                return (LayoutElement)new LedDisplayElement
                {
                    Id = ElementId.FromKey($"scaffold:led:bank:{bank}"),
                    Name = $"LED digits {offset + 1}-{offset + BankDigits}",
                    Digits = 4,
                    DigitOffset = offset,
                    DigitCount = BankDigits
                };
            }));
    }

    /// <summary>
    /// The bare canvas a scaffold is drawn onto: a backdrop behind everything, and the
    /// readout centred at the top.
    /// </summary>
    /// <remarks>
    /// Split from <see cref="Build"/> so a canvas can be started before any ROM exists.
    /// </remarks>
    /// <param name="canvasWidth">the logical width to fit into.</param>
    /// <param name="canvasHeight">the logical height. Nothing is clipped to it, only positioned against it.</param>
    public static IReadOnlyList<LayoutElement> BuildEmpty(double canvasWidth, double canvasHeight)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(canvasWidth, 0d);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(canvasHeight, 0d);

        // The readout spans the canvas less its margins, up to 700 units wide.
        var vfdWidth = Math.Min(700, Math.Max(1, canvasWidth - (Margin * 2)));

        // On a 1280-wide canvas the readout is 700 wide at X 290. On a canvas 48 or narrower it
        // shrinks to 1 unit.
        return
        [
            new BackgroundElement
            {
                Id = ElementId.FromKey("scaffold:background"),
                Name = "Cabinet surface",
                Colour = SurfaceBrush,
                Width = canvasWidth,
                Height = canvasHeight
            },
            new VfdDisplayElement
            {
                Id = ElementId.FromKey("scaffold:vfd"),
                Name = "Readout",
                X = (canvasWidth - vfdWidth) / 2,
                Y = Margin,
                Width = vfdWidth,
                Height = VfdHeight
            }
        ];
    }

    /// <summary>
    /// A manifest for a layout dressed in a ROM that carries no editable art: the
    /// scaffold's geometry, written against the ROM by reference.
    /// </summary>
    /// <remarks>
    /// The id is left empty because none has been allocated.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="elements"/> is <see langword="null"/>.</exception>
    public static LayoutManifest BareRom(
        string name,
        double canvasWidth,
        double canvasHeight,
        IReadOnlyList<LayoutElement> elements,
        string romReference,
        string romSha256)
    {
        // The name is not checked. A null or empty romSha256 is stored as null.
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentException.ThrowIfNullOrWhiteSpace(romReference);

        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(canvasWidth, 0d);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(canvasHeight, 0d);

        return new LayoutManifest
        {
            Id = string.Empty,
            Name = name,
            CanvasWidth = canvasWidth,
            CanvasHeight = canvasHeight,
            Roms = new[]
            {
                new RomBinding
                {
                    Role = RomRole.Game,
                    Path = romReference,
                    Sha256 = string.IsNullOrEmpty(romSha256) ? null : romSha256
                }
            },
            Elements = elements
        };
    }

    /// <summary>Flows <paramref name="parts"/> into left-to-right rows, wrapping at the right edge.</summary>
    /// <returns>the top the next flow lands at, so it lands below this one rather than on top.</returns>
    private static double Flow(
        List<LayoutElement> elements,
        double canvasWidth,
        double width,
        double height,
        double top,
        IEnumerable<LayoutElement> parts)
    {
        // Every row starts at the left margin.
        var x = Margin;
        var y = top;
        var placed = false;

        foreach (var part in parts)
        {
            // The x > Margin test always places the first part of a row, even one wider than the
            // canvas, so a row is never left empty. On a 400-wide canvas, 120-wide pads land at 24
            // and 156; the third would end at 408, past 376, so it wraps.
            if (x > Margin && x + width > canvasWidth - Margin)
            {
                // Wrap onto a fresh row rather than spilling past the right edge.
                x = Margin;
                // Rows step by this flow's own height, so each flow uses uniform rows.
                y += height + Gap;
            }

            placed = true;
            // Each part's own position and size are overwritten by the flow's.
            elements.Add(part with { X = x, Y = y, Width = width, Height = height });

            x += width + Gap;
        }

        // Nothing landed, so the next flow starts where this one would have.
        return placed ? y + height + Gap : top;
    }
}
