using Sellaren.Layout;
using Sellaren.Layout.Boards.Electrocoin;
using Sellaren.Layout.Editing;
using Sellaren.Layout.ReelSymbols;
using Sellaren.WinUI;
using Xunit;

namespace Sellaren.Tests.Editor;

/// <summary>
/// The designer's rules that run without a window: what a selection becomes when it is resized,
/// restacked and put on a chaser, what learn mode takes from changing lamps, and how a lamp from
/// the matrix binds.
/// </summary>
public class EditModeTests
{
    private static LampElement Lamp(string id, double x, double width) =>
        new() { Id = id, Name = id, X = x, Y = 0, Width = width, Height = 10, Lamp = new LampBinding(1, 0) };

    private static ElementBounds Frame(EditorElement vm) => new(vm.X, vm.Y, vm.Width, vm.Height);

    [Fact]
    public void ASelectionResizedAsOneBoxKeepsItsPlacesAndRestacksBackOnUndo()
    {
        List<EditorElement> order = [new(Lamp("a", 0, 10)), new(Lamp("b", 30, 10)), new(Lamp("c", 60, 10))];
        List<EditorElement> selected = [order[0], order[1]];

        // The group's box is dragged 40 wider on its east edge; each member scales within it.
        var from = ProportionalResize.Enclosing(selected.Select(Frame).ToList());
        var to = ResizeDrag.Apply(from, west: false, east: true, north: false, south: false,
            dx: 40, dy: 0, minimumSize: 8, keepAspect: false);
        foreach (var vm in selected)
        {
            var box = ProportionalResize.ScaleWithin(Frame(vm), from, to);
            (vm.X, vm.Y, vm.Width, vm.Height) = (box.X, box.Y, box.Width, box.Height);
        }
        Assert.Equal(new ElementBounds(60, 0, 20, 10), ElementBounds.Of(order[1].ToRecord()));
        Assert.Equal(new ElementBounds(60, 0, 10, 10), ElementBounds.Of(order[2].ToRecord()));

        // Bring to front puts the selection last; undo puts each back where it stood.
        var front = StackOrder.ToEnd(order, selected, toFront: true);
        Assert.Equal(["c", "a", "b"], front.Select(vm => vm.Id));
        var undone = StackOrder.Reinsert(front.Except(selected).ToList(), selected.Select(vm => (vm, order.IndexOf(vm))).ToList());
        Assert.Equal(order, undone);
    }

    [Fact]
    public void AMovedSelectionSnapsItsPlacesToTheGridKeepsItsSizesAndUndoPutsItBack()
    {
        List<EditorElement> selected = [new(Lamp("a", 0, 10)), new(Lamp("b", 30, 12))];
        var before = selected.Select(vm => new MainWindow.Geom(vm.X, vm.Y, vm.Width, vm.Height, vm.Name)).ToList();

        // A drag by (13, 5) released with the grid on, as the adorner's release does.
        foreach (var vm in selected)
        {
            (vm.X, vm.Y) = (vm.X + 13, vm.Y + 5);
            var b = GridSnap.SnapPosition(Frame(vm), 8);
            (vm.X, vm.Y) = (b.X, b.Y);
        }
        Assert.Equal(new ElementBounds(16, 8, 10, 10), ElementBounds.Of(selected[0].ToRecord()));
        Assert.Equal(new ElementBounds(40, 8, 12, 10), ElementBounds.Of(selected[1].ToRecord()));

        for (var i = 0; i < selected.Count; i++) LayoutDesigner.ApplyGeom(selected[i], before[i]);
        Assert.Equal(new ElementBounds(30, 0, 12, 10), ElementBounds.Of(selected[1].ToRecord()));
    }

    [Fact]
    public void AChaserStepsThroughTheSelectedLampsAndStoppingKeepsThemUnbound()
    {
        LampElement[] lamps = [Lamp("a", 0, 10), Lamp("b", 10, 10), Lamp("c", 20, 10)];
        Assert.NotNull(LampChase.WhyNot([lamps[0]]));

        var chased = LampChase.Assign(lamps, steps: 2, stepMilliseconds: 100);
        Assert.Equal([1, 2, 1], chased.Select(l => l.Chaser!.Step));
        Assert.All(chased, l => Assert.Equal(LampChase.Unbound, l.Lamp));

        var stopped = LampChase.Release(chased);
        Assert.All(stopped, l => Assert.Null(l.Chaser));
        Assert.Equal(["a", "b", "c"], stopped.Select(l => l.Id));
    }

    [Fact]
    public void LearnModeRanksTheBitThatFollowsTheEffectAndRefusesAFrameFromThePast()
    {
        var learn = new LearnMode();
        var lamps = new byte[LearnMode.PortCount];
        lamps[0] = 0b1;                  // an output already on at the first frame
        learn.Feed(lamps, 1);
        for (var frame = 2; frame <= 5; frame++)
        {
            lamps[3] ^= 0b0010_0000;     // port 3 bit 5 flashes with the effect
            learn.Feed(lamps, frame);
        }

        var first = learn.Recent[0];
        Assert.Equal((3, 5, 4, 5L), (first.Port, first.Bit, first.Hits, first.LastSeen));
        Assert.Contains(learn.Recent, t => t is { Port: 0, Bit: 0, Hits: 1 });

        Assert.Throws<ArgumentException>(() => learn.Feed(lamps, 4));
        learn.Clear();
        Assert.Empty(learn.Recent);
    }

    [Fact]
    public void ANamedLampFromTheMatrixBindsByItsOwnSpellingAndAnAddressOnlyWithoutNames()
    {
        var named = new Dictionary<string, double> { ["REEL/1/2"] = 1.0, ["REEL/1/3"] = 0.2, ["START"] = 0.9 };

        // The matrix list narrowed to lit reel lamps, as the search box and the lit choice do.
        var rows = NamedLampList.Select(named, "reel", litOnly: true);
        Assert.Equal(["REEL/1/2"], rows.Select(row => row.Key));

        // A dropped reference binds the board's own name whatever its case.
        Assert.Equal(LampBinding.Named("REEL/1/2"), LampDrop.Resolve("reel/1/2", named, _ => null));
        // An address is no lamp while the board names its lamps, and binds the port and bit when it does not.
        Assert.Null(LampDrop.Resolve("0x2A.3", named, _ => null));
        Assert.Equal(new LampBinding(0x2A, 3), LampDrop.Resolve("0x2A.3", new Dictionary<string, double>(), _ => null));
    }

    [Fact]
    public void ACabinetStyleIsFoundByIdOrNameShowsItsOwnFaceAndDeletingTheDefaultFallsBackToClassic()
    {
        var manifest = new LayoutManifest
        {
            CanvasWidth = 800,
            CanvasHeight = 600,
            Elements = [Lamp("drawn", 0, 10)],
            Skins =
            [
                new LayoutSkin { Id = "photo", Name = "Photo", CanvasWidth = 1000, Elements = [Lamp("photo-lamp", 5, 10)] },
                new LayoutSkin { Id = "night", Name = "Night" },
            ],
            DefaultSkinId = "night",
        };

        Assert.Equal("photo", SkinSelection.ResolveRequested(manifest, "PHOTO"));
        Assert.Equal(SkinSelection.DrawnSkinId, SkinSelection.ResolveRequested(manifest, "classic"));
        var face = SkinSelection.ManifestFor(manifest, "photo");
        Assert.Equal(("photo-lamp", 1000d, 600d), (face.Elements.Single().Id, face.CanvasWidth, face.CanvasHeight));

        var left = CabinetStyleRemoval.Delete(manifest, "night");
        Assert.Null(left.DefaultSkinId);
        Assert.Equal(["photo"], left.Skins.Select(skin => skin.Id));
        Assert.Equal(SkinSelection.DrawnSkinId, SkinSelection.ResolveRequested(left, null));
        Assert.Same(left, CabinetStyleRemoval.Delete(left, "night"));
    }

    [Fact]
    public void AReelSymbolRenamedInItsCatalogueIsListedUnderItsNewName()
    {
        var catalogue = ElectrocoinReelSymbols.Instance;
        var state = new ReelSymbolState(
            new LayoutManifest { ReelTheme = new Dictionary<int, string> { [3] = "cherry.png" } },
            """{ "name": "Fruits" }""");
        var group = catalogue.Groups(state).Single();
        var row = group.Symbols.Single(r => r.Key == "3");

        var renamed = catalogue.Rename(state, group, row, "  Cherry ");
        var after = catalogue.Groups(renamed).Single().Symbols.Single(r => r.Key == "3");
        Assert.Equal("Cherry", after.Name);
        Assert.Equal("cherry.png", catalogue.ReplacementPath(renamed, after));
        Assert.Throws<InvalidOperationException>(() => catalogue.Rename(renamed, group, after, " "));
    }
}
