using Sellaren.Core.Boards.Electrocoin;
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
        // The catalogue goes through `Serialize` and then `Deserialize` before building, so the
        // stored form is what gets laid out.
        var stored = HardwareCatalogue.Serialize(new HardwareCatalogue
        {
            Coins = [new CatalogCoin(CoinDenomination.TenPence, "10p"), new CatalogCoin(CoinDenomination.Pound, "\u00A31")],
            Displays = [new CatalogDisplay(0, 8, "Alpha")],
            Buttons = [new CatalogButton(CabinetButton.Start, "Start")],
            Lamps = [new CatalogLamp(18, 5, "Nudge", "#FF8000")],
        });
        // The canvas is 1000 by 900; "m1" and "Machine" become the manifest's id and name.
        var manifest = LayoutScaffold.Build(HardwareCatalogue.Deserialize(stored), 1000, 900, "m1", "Machine", []);

        var coins = manifest.Elements.OfType<ButtonElement>().Where(b => b.Coin is not null).ToList();
        // The coins sit in catalogue order along the left, 76 apart, starting at x 24.
        Assert.Equal([(CoinDenomination.TenPence, 24.0), (CoinDenomination.Pound, 100.0)], coins.Select(b => (b.Coin!.Value, b.X)));
        // The single 8-digit display is placed at x 776 on the 1000-wide canvas.
        Assert.Equal((776.0, 8), (manifest.Elements.OfType<SegmentDisplayElement>().Single().X, manifest.Elements.OfType<SegmentDisplayElement>().Single().Digits));

        // No reels declared: three stand in, centred, below the one display.
        var reels = manifest.Elements.OfType<ReelElement>().ToList();
        Assert.Equal([(0, 340.0), (1, 452.0), (2, 564.0)], reels.Select(r => (r.ReelIndex, r.X)));
        Assert.All(reels, r => Assert.Equal(116.0, r.Y));

        var lamps = manifest.Elements.OfType<LampElement>().ToList();
        // 56 lamps are laid out although the catalogue names only one, so the unnamed lamps are
        // filled in around it.
        Assert.Equal(56, lamps.Count);
        var nudge = lamps.Single(l => l.Lamp.Port == 18 && l.Lamp.Bit == 5);
        Assert.Equal(("Nudge", "#FF8000"), (nudge.Name, nudge.OnColour));
        // An unnamed lamp takes a hexadecimal port-and-bit name and no on colour; the fourth lamp
        // is "0x11.3".
        Assert.Equal(("0x11.3", null), (lamps[3].Name, lamps[3].OnColour));

        var back = LayoutJson.Deserialize(LayoutJson.Serialize(manifest));
        // Type, id and position of every element must come back unchanged, in the same order.
        Assert.Equal(manifest.Elements.Select(e => (e.GetType(), e.Id, e.X, e.Y)), back.Elements.Select(e => (e.GetType(), e.Id, e.X, e.Y)));
        // The image-button fit reads back as `Exact` even though the scaffold never set it.
        Assert.Equal(ImageButtonFit.Exact, back.ImageButtonFit);
    }

    [Fact]
    public void StarterBindsTheRomsByHashCarriesOnlyTheFilesGivenAndSavesAsABundle()
    {
        byte[] game = [1, 2, 3], pageB = [4, 5];
        // No sound ROM is passed, yet the manifest still lists a sound slot, as the assertion
        // below shows.
        var starter = CabinetLayoutBuilder.BuildStarter(new RomProfile { Name = "Test", Cabinet = Sellaren.Core.Boards.Electrocoin.Cabinet.FlatTop }, game, "game.bin",
            soundRom: null!, soundRomFileName: null!, "s1", "Starter", new Dictionary<string, byte[]>(), new Dictionary<int, string>(), pageB, "pageb.bin");

        using var stream = new MemoryStream();
        LayoutBundleWriter.Write(starter, stream);
        // The stream is rewound before reading, or the reader would start at the end of what was
        // just written.
        stream.Position = 0;
        var back = LayoutBundleReader.Read(stream);

        // Each ROM role is bound by the SHA-256 of its bytes; the sound role keeps a null hash
        // because no bytes were given.
        Assert.Equal([(RomRole.Game, AssetHash.Sha256Hex(game)), (RomRole.Sound, null), (RomRole.GamePageB, AssetHash.Sha256Hex(pageB))],
            back.Manifest.Roms.Select(r => (r.Role, r.Sha256)));
        // Only the two files actually supplied are packed, keyed by their file names; `Order`
        // makes the comparison independent of dictionary order.
        Assert.Equal(["game.bin", "pageb.bin"], back.Roms.Keys.Order());
        Assert.Equal(Sellaren.Core.Boards.Electrocoin.Cabinet.FlatTop, back.Manifest.Cabinet);
        Assert.Equal(3, back.Manifest.Elements.OfType<ReelElement>().Count());
        // The starter adds its own coin buttons, 1p, 2p, 5p and 10p, which are sorted here before
        // comparing.
        Assert.Equal([CoinDenomination.OnePenny, CoinDenomination.TwoPence, CoinDenomination.FivePence, CoinDenomination.TenPence],
            back.Manifest.Elements.OfType<ButtonElement>().Where(b => b.Coin is not null).Select(b => b.Coin!.Value).Order());
    }
}
