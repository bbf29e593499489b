
namespace Sellaren.Layout;

/// <summary>
/// <para>Builds a minimal layout manifest from a hardware catalogue: coin buttons, displays,
/// reels, buttons and lamps placed on the given canvas. This is a development aid.</para>
/// <para>Hardware defaults deliberately stay bindings, not appearance.</para>
/// </summary>
public static class LayoutScaffold
{
    /// <summary>
    /// Each lamp channel has eight bits, and the lamp area is split into this many equal columns.
    /// </summary>
    private const int LampBits = 8;

    /// <summary>
    /// <para>Constructs a layout from <paramref name="catalogue"/>, placing
    /// coin buttons along the top, declared displays down the right edge, reels in a row
    /// below them, declared buttons beneath, and 8 lights across each of the seven game
    /// lamp channels.</para>
    /// </summary>
    /// <param name="catalogue">Declared hardware whose buttons, displays, reels, and lamps seed the
    /// scaffold's elements.</param>
    /// <param name="canvasWidth">Width of the artwork canvas the elements are laid out
    /// across, in SVG units.</param>
    /// <param name="canvasHeight">Height of the artwork canvas, in SVG units.</param>
    /// <param name="id">Machine id written into the manifest.</param>
    /// <param name="name">Display name written into the manifest.</param>
    /// <param name="roms">ROM bindings carried in the manifest.</param>
    public static LayoutManifest Build(
        HardwareCatalogue catalogue,
        double canvasWidth,
        double canvasHeight,
        string id,
        string name,
        IReadOnlyList<RomBinding> roms)
    {
        ArgumentNullException.ThrowIfNull(catalogue);

        var elements = new List<LayoutElement>();

        const double buttonW = 64d, buttonH = 40d, buttonGap = 12d;
        const double buttonRowY = 24d;
        double buttonX = 24d;
        // Coin buttons run left to right from x 24 in 76-unit steps (64 wide plus a 12 gap), so
        // the third coin sits at x 176.
        foreach (var b in catalogue.Coins)
        {
            elements.Add(new ButtonElement
            {
                Id = ElementId.New(),
                Name = b.DisplayName,
                X = buttonX, Y = buttonRowY, Width = buttonW, Height = buttonH,
                Coin = b.Denomination,
            });
            buttonX += buttonW + buttonGap;
        }

        // Displays straight down the right edge, in declared order.
        double displayX = Math.Max(buttonRowY, canvasWidth - 24d - 200d);
        // The X above leaves a 24-unit right margin for the 200-wide displays and is clamped to 24
        // on narrow canvases. On a 1000-wide canvas it is 776.
        double displayY = buttonRowY;
        const double displayH = 64d, displayGap = 12d;
        foreach (var d in catalogue.Displays)
        {
            elements.Add(new SegmentDisplayElement
            {
                Id = ElementId.New(),
                Name = d.Name,
                X = displayX, Y = displayY, Width = 200d, Height = displayH,
                Channel = d.Channel,
                Digits = d.Digits,
            });
            // After the loop, displayY is one gap below the last display, or 24 when there are
            // none. The reel row starts below it.
            displayY += displayH + displayGap;
        }

        // Reels: use what the machine declares; fall back to 3 otherwise.
        var reels = catalogue.Reels.Count > 0
            ? catalogue.Reels
            :
            [
                new CatalogReel(0, "Reel 1"),
                new CatalogReel(1, "Reel 2"),
                new CatalogReel(2, "Reel 3"),
            ];
        const double reelW = 96d, reelH = 264d, reelGap = 16d;
        // The fallback keeps the reel count at one or more, so this gap term is never negative.
        // Three reels span 3*96 + 2*16 = 320, which centres at x 340 on a 1000-wide canvas.
        double reelTotalW = reels.Count * reelW + (reels.Count - 1) * reelGap;
        double reelX = Math.Max(buttonRowY, (canvasWidth - reelTotalW) / 2d);
        // 76 is the coin row's bottom (24 + 40) plus a 12 gap. With no displays the reels start at
        // y 92. With two displays displayY is 176, so they start at 192.
        double reelY = Math.Max(76d, displayY) + 16d;
        foreach (var r in reels)
        {
            elements.Add(new ReelElement
            {
                Id = ElementId.New(),
                Name = r.DisplayName,
                X = reelX, Y = reelY, Width = reelW, Height = reelH,
                ReelIndex = r.Index,
            });
            reelX += reelW + reelGap;
        }

        double buttonsY = reelY + reelH + 24d;
        const double buttonDefW = 110d, buttonDefH = 56d, buttonDefGap = 14d;
        // The Max keeps the width at 0 rather than -14 when the catalogue declares no buttons.
        double defButtonTotalW = catalogue.Buttons.Count * buttonDefW + Math.Max(0, catalogue.Buttons.Count - 1) * buttonDefGap;
        double defButtonX = Math.Max(buttonRowY, (canvasWidth - defButtonTotalW) / 2d);
        foreach (var b in catalogue.Buttons)
        {
            elements.Add(new ButtonElement
            {
                Id = ElementId.New(),
                Name = b.DisplayName,
                X = defButtonX, Y = buttonsY, Width = buttonDefW, Height = buttonDefH,
                Button = b.Id,
                Caption = b.DisplayName,
            });
            defButtonX += buttonDefW + buttonDefGap;
        }

        // The lamp area spans the canvas minus 24 on each side. On a 1000-wide canvas each of the
        // 8 columns is 119 wide, while each lamp stays 18 wide.
        double lampsAreaW = canvasWidth - buttonRowY * 2d;
        double lampW = lampsAreaW / LampBits;
        double lampH = 28d;
        double lampY = buttonsY + buttonDefH + 24d;

        // The seven channels are numbered 17 to 23, written as 0x11 to 0x17 in fallback names.
        for (int channelIndex = 0; channelIndex < 7; channelIndex++)
        {
            int channelNumber = 17 + channelIndex;
            for (int bit = 0; bit < LampBits; bit++)
            {
                // When the catalogue has no entry, the name falls back to channel and bit, such as
                // 0x11.3, and OnColour stays null.
                var catalogLamp = catalogue.FindLamp(channelNumber, bit);
                elements.Add(new LampElement
                {
                    Id = ElementId.New(),
                    Name = catalogLamp?.Name ?? $"0x{channelNumber:X2}.{bit}",
                    X = buttonRowY + bit * lampW,
                    Y = lampY + channelIndex * lampH,
                    Width = 18d,
                    Height = 18d,
                    Lamp = new LampBinding(channelNumber, bit),
                    OnColour = catalogLamp?.DefaultColour,
                });
            }
        }

        // Version 1 is the only version LayoutSchema.Deserialize accepts.
        return new LayoutManifest
        {
            SchemaVersion = 1,
            Id = id,
            Name = name,
            CanvasWidth = canvasWidth,
            CanvasHeight = canvasHeight,
            Roms = roms,
            Elements = elements,
            ImageButtonFit = ImageButtonFit.Exact,
        };
    }
}
