/*
 * Round-trips layout bundles through the zip writer and reader and checks what each side keeps,
 * derives or refuses. Bundle builds one element of each kind, a UK ROM variant with its own
 * profile, and a slave node with its own ROM. RoundTrip writes to memory, rewinds and reads back,
 * and also returns the zip bytes for direct inspection. GeneratorStamp is static, so a test that
 * sets it restores it in a finally block.
 */
using System.IO.Compression;
using System.Text;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Layout;
using Xunit;

namespace Sellaren.Tests.Layout;

public class LayoutBundleTests
{
    private static readonly byte[] Picture = [1, 2, 3];
    private static readonly byte[] Game = [0x10, 0x20];
    private static readonly byte[] Variant = [0x30];

    private static LayoutBundle Bundle()
    {
        var node = new LayoutBundle(new LayoutManifest { Id = "seat", Name = "Seat" }, roms: new() { ["seat.bin"] = [9] });
        var manifest = new LayoutManifest
        {
            Id = "t1",
            Name = "Test",
            CanvasWidth = 800,
            CanvasHeight = 600,
            Elements =
            [
                new BackgroundElement { Id = "bg", Image = "assets/bg.png", Fit = ImageFit.Fill, Width = 800, Height = 600 },
                new LampElement { Id = "l1", Lamp = new LampBinding(3, 2), Shape = LampShape.Circle, X = 10, Y = 20, Width = 24, Height = 24 },
                new ButtonElement { Id = "c1", Coin = CoinDenomination.Pound, Button = CabinetButton.Start, Key = new KeyChord('9') },
                new ReelElement { Id = "r1", ReelIndex = 2, Style = ReelStyle.Disc },
            ],
            RomVariants = [new LayoutRomVariant { Id = "uk", Name = "UK", GameRom = "uk.bin" }],
            Nodes = [new LayoutNode(NodeRole.Slave, 1, "seat", "node1/")],
        };
        // Assets, ROMs and nodes go in as separate collections, and the default profile and the
        // variant profile are keyed apart.
        return new LayoutBundle(manifest, new() { ["assets/bg.png"] = Picture }, new() { ["game.bin"] = Game, ["uk.bin"] = Variant }, [node])
        {
            ProfileJson = "{\"board\":1}",
        }.WithVariantProfiles(new Dictionary<string, string> { [BundleEntries.VariantProfileName("uk")] = "{\"board\":2}" });
    }

    private static (LayoutBundle Back, byte[] Zip) RoundTrip(LayoutBundle bundle)
    {
        using var stream = new MemoryStream();
        LayoutBundleWriter.Write(bundle, stream);
        // Rewinding is needed because writing leaves the position at the end.
        stream.Position = 0;
        // ToArray copies the whole buffer whatever the position, so it can follow the read.
        return (LayoutBundleReader.Read(stream), stream.ToArray());
    }

    [Fact]
    public void WrittenBundleReadsBackWithItsElementsAssetsRomsVariantsAndNodes()
    {
        var (back, zip) = RoundTrip(Bundle());

        Assert.Equal(["bg", "l1", "c1", "r1"], back.Manifest.Elements.Select(e => e.Id));
        var lamp = Assert.IsType<LampElement>(back.Manifest.Elements[1]);
        Assert.Equal((3, 2, LampShape.Circle, 20.0), (lamp.Lamp.Port, lamp.Lamp.Bit, lamp.Shape, lamp.Y));
        var coin = Assert.IsType<ButtonElement>(back.Manifest.Elements[2]);
        Assert.Equal((CoinDenomination.Pound, new KeyChord('9')), (coin.Coin, coin.Key));
        Assert.Equal((2, ReelStyle.Disc), (Assert.IsType<ReelElement>(back.Manifest.Elements[3]).ReelIndex, ((ReelElement)back.Manifest.Elements[3]).Style));

        Assert.Equal(Picture, back.Assets["assets/bg.png"]);
        // The "uk" variant resolves to uk.bin rather than game.bin.
        Assert.Equal(Variant, back.GameRom("uk"));
        Assert.Equal("{\"board\":2}", back.ProfileJsonFor("uk"));
        Assert.Equal("{\"board\":1}", back.ProfileJson);
        Assert.Equal("seat", Assert.Single(back.Nodes).Manifest.Id);
        Assert.Equal([9], back.Nodes[0].Roms["seat.bin"]);

        using var archive = new ZipArchive(new MemoryStream(zip));
        // layout.json is written as the first entry in the archive.
        Assert.Equal("layout.json", archive.Entries[0].FullName);
        using var json = new StreamReader(archive.Entries[0].Open());
        // Each element carries a type discriminator, and the indented output puts a space after
        // the colon.
        Assert.Contains("\"type\": \"button\"", json.ReadToEnd());
    }

    [Fact]
    public void CarriedEntriesAreDeclaredAsEmbeddedContentAndAStampRederivesTheFeatures()
    {
        var bundle = Bundle();
        bundle.Manifest = bundle.Manifest with
        {
            Elements = [.. bundle.Manifest.Elements, new PayoutChuteElement { Id = "p1" }],
            RequiredFeatures = ["horizontalReels", "oxoStandaloneLiveBoard"],
        };
        // An entry outside the assets and ROMs is carried as an other entry.
        bundle.WithOtherEntries(new Dictionary<string, byte[]> { ["fonts/a.ttf"] = [7] });

        LayoutBundleWriter.GeneratorStamp = "test";
        try
        {
            var (back, _) = RoundTrip(bundle);
            Assert.Equal([7], back.OtherEntries["fonts/a.ttf"]);
            Assert.Equal("test", back.Manifest.Generator);
            // The stored list is recomputed: oxoStandaloneLiveBoard stays, horizontalReels is
            // dropped because no element needs it, and features follow for the node, the variant,
            // the chute, the disc reel and the carried entry.
            Assert.Equal(["oxoStandaloneLiveBoard", "multiNode", "romVariants", "payoutChute", "discReels", "embeddedContent"], back.Manifest.RequiredFeatures);
        }
        finally
        {
            // Reset so that later tests write without a stamp.
            LayoutBundleWriter.GeneratorStamp = null;
        }
    }

    private static MemoryStream Zip(params (string Name, string Text)[] entries)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed, and disposing the
        // archive writes the central directory the reader needs.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, text) in entries)
            {
                // UTF-8 without a byte-order mark, as a plain JSON file would be.
                using var entry = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false));
                entry.Write(text);
            }
        }

        stream.Position = 0;
        return stream;
    }

    [Fact]
    public void ReaderRefusesWhatItCannotOpenSafely()
    {
        const string Plain = "{\"schemaVersion\":1,\"id\":\"t\",\"elements\":[]}";
        // A zip with no layout.json at all is refused.
        Assert.Throws<InvalidDataException>(() => LayoutBundleReader.Read(Zip(("profile.json", "{}"))));
        Assert.Throws<UnsupportedSchemaVersionException>(() => LayoutBundleReader.Read(Zip(("layout.json", "{\"schemaVersion\":2}"))));
        Assert.Throws<UnsupportedFeatureException>(() => LayoutBundleReader.Read(Zip(("layout.json", "{\"requiredFeatures\":[\"teleport\"]}"))));
        // An entry path that climbs out with .. is refused, and so is an id holding ../.
        Assert.Throws<InvalidDataException>(() => LayoutBundleReader.Read(Zip(("layout.json", Plain), ("assets/../x.png", "x"))));
        Assert.Throws<InvalidDataException>(() => LayoutBundleReader.Read(Zip(("layout.json", "{\"id\":\"../up\"}"))));

        // The older form has an empty board, a type written after the other properties, a ROM
        // under roms/ and a stray text file.
        var legacy = LayoutBundleReader.Read(Zip(("layout.json", "{\"board\":\"\",\"elements\":[{\"id\":\"b\",\"width\":5,\"type\":\"button\"}]}"), ("roms/a.bin", "r"), ("notes.txt", "n")));
        // An empty board falls back to DefaultBoard.
        Assert.Equal(LayoutManifest.DefaultBoard, legacy.Manifest.Board);
        Assert.Equal(5, Assert.IsType<ButtonElement>(Assert.Single(legacy.Manifest.Elements)).Width);
        // The roms/ prefix is stripped from the key.
        Assert.True(legacy.Roms.ContainsKey("a.bin"));
        // notes.txt is not kept among the other entries.
        Assert.Empty(legacy.OtherEntries);
    }
}
