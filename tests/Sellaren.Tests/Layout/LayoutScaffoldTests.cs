using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Layout;
using Xunit;

namespace Sellaren.Tests.Layout;

public class LayoutScaffoldTests
{
    [Fact]
    public void ScaffoldFromAStoredCatalogueLaysOutCoinsDisplaysReelsButtonsAndLampsAndSavesAsJson()
    {
        var stored = HardwareCatalogue.Serialize(new HardwareCatalogue
        {
            Coins = [new CatalogCoin(CoinDenomination.TenPence, "10p"), new CatalogCoin(CoinDenomination.Pound, "\u00A31")],
            Displays = [new CatalogDisplay(0, 8, "Alpha")],
            Buttons = [new CatalogButton(CabinetButton.Start, "Start")],
            Lamps = [new CatalogLamp(18, 5, "Nudge", "#FF8000")],
        });
        var manifest = LayoutScaffold.Build(HardwareCatalogue.Deserialize(stored), 1000, 900, "m1", "Machine", []);

        var coins = manifest.Elements.OfType<ButtonElement>().Where(b => b.Coin is not null).ToList();
        Assert.Equal([(CoinDenomination.TenPence, 24.0), (CoinDenomination.Pound, 100.0)], coins.Select(b => (b.Coin!.Value, b.X)));
        Assert.Equal((776.0, 8), (manifest.Elements.OfType<SegmentDisplayElement>().Single().X, manifest.Elements.OfType<SegmentDisplayElement>().Single().Digits));

        // No reels declared: three stand in, centred, below the one display.
        var reels = manifest.Elements.OfType<ReelElement>().ToList();
        Assert.Equal([(0, 340.0), (1, 452.0), (2, 564.0)], reels.Select(r => (r.ReelIndex, r.X)));
        Assert.All(reels, r => Assert.Equal(116.0, r.Y));

        var lamps = manifest.Elements.OfType<LampElement>().ToList();
        Assert.Equal(56, lamps.Count);
        var nudge = lamps.Single(l => l.Lamp.Port == 18 && l.Lamp.Bit == 5);
        Assert.Equal(("Nudge", "#FF8000"), (nudge.Name, nudge.OnColour));
        Assert.Equal(("0x11.3", null), (lamps[3].Name, lamps[3].OnColour));

        var back = LayoutJson.Deserialize(LayoutJson.Serialize(manifest));
        Assert.Equal(manifest.Elements.Select(e => (e.GetType(), e.Id, e.X, e.Y)), back.Elements.Select(e => (e.GetType(), e.Id, e.X, e.Y)));
        Assert.Equal(ImageButtonFit.Exact, back.ImageButtonFit);
    }
}
