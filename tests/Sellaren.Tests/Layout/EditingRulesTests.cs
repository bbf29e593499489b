/*
 * Covers the layout editor's pure rules: grid snapping, the bounded undo history, resize dragging
 * and lamp merging. Step logs each undo and redo, so the order the history applies them can be
 * read from the log.
 */
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Xunit;

namespace Sellaren.Tests.Layout;

public class EditingRulesTests
{
    [Fact]
    public void GridSnapRoundsToNearestPitchAndKeepsBoxesFromCollapsing()
    {
        // The default pitch is 8: 11 is 1.375 pitches and rounds to 8, while -12 is -1.5 pitches
        // and becomes -16.
        Assert.Equal(8, GridSnap.Snap(11));
        Assert.Equal(-16, GridSnap.Snap(-12));
        // A pitch of 0 leaves the value unchanged.
        Assert.Equal(5.5, GridSnap.Snap(5.5, 0));

        ElementBounds box = GridSnap.SnapBox(new ElementBounds(1, 1, 2, 2));
        // The corner snaps to 0, and the size of 2, which would round to 0, is kept at one pitch
        // of 8.
        Assert.Equal(new ElementBounds(0, 0, 8, 8), box);
    }

    private sealed class Step(List<string> log, string name) : IUndoableEdit
    {
        public void Undo() => log.Add("undo " + name);

        public void Redo() => log.Add("redo " + name);
    }

    [Fact]
    public void HistoryUndoesNewestFirstDropsOldestPastDepthAndForgetsRedoOnANewEdit()
    {
        var log = new List<string>();
        var history = new EditHistory<Step>(depth: 2);
        history.Push(new Step(log, "a"));
        history.Push(new Step(log, "b"));
        history.Push(new Step(log, "c"));

        history.Undo();
        history.Undo();
        // Depth 2 dropped "a" when "c" was pushed, so after two undos nothing is left.
        Assert.Null(history.Undo());
        Assert.Equal(["undo c", "undo b"], log);

        history.Redo();
        Assert.Equal("redo b", log[^1]);
        history.Push(new Step(log, "d"));
        Assert.False(history.CanRedo);
        // Redo moved b back, then d joined it, leaving two undoable edits.
        Assert.Equal(2, history.UndoCount);
    }

    [Fact]
    public void ResizeHoldsTheMinimumOnTheDraggedEdgeAndKeepsAspectOnACorner()
    {
        var start = new ElementBounds(0, 0, 30, 20);

        var squeezed = ResizeDrag.Apply(start, west: true, east: false, north: false, south: false, dx: 25, dy: 0, minimumSize: 10, keepAspect: false);
        // Dragging the west edge by 25 would leave a width of 5, so it stops at the minimum of 10
        // with the east edge held at 30, putting x at 20.
        Assert.Equal(new ElementBounds(20, 0, 10, 20), squeezed);

        var corner = ResizeDrag.Apply(new ElementBounds(0, 0, 40, 20), west: false, east: true, north: true, south: false, dx: 20, dy: 0, minimumSize: 1, keepAspect: true);
        // The width grows from 40 to 60; keeping 2:1 makes the height 30, and because the north
        // edge is dragged the extra 10 goes upward to y -10.
        Assert.Equal(new ElementBounds(0, -10, 60, 30), corner);
    }

    [Fact]
    public void MergedLampsBecomeCellsOfTheUnionAndSplitBackIntoTheirBoxes()
    {
        var left = new LampElement { Id = "a", Name = "Start", X = 0, Y = 0, Width = 10, Height = 10, Lamp = new LampBinding(3, 1), OnImage = "on.png" };
        var right = left with { Id = "b", X = 10 };

        var merged = LampMerge.Merge([left, right]);
        // The merged box is the union of two 10 by 10 boxes side by side.
        Assert.Equal(new ElementBounds(0, 0, 20, 10), ElementBounds.Of(merged.Lamp));
        Assert.Equal("Merged Start", merged.Lamp.Name);
        Assert.True(merged.MembersHadArtwork);
        // The members' artwork is dropped from the merged lamp but flagged.
        Assert.Null(merged.Lamp.OnImage);

        var split = LampMerge.Split(merged.Lamp);
        Assert.Equal([new ElementBounds(0, 0, 10, 10), new ElementBounds(10, 0, 10, 10)], split.Select(ElementBounds.Of));
        Assert.Equal(["Start 1", "Start 2"], split.Select(l => l.Name));

        // A differing lamp binding or board index each gives a reason not to merge.
        Assert.NotNull(LampMerge.WhyNot([left, right with { Lamp = new LampBinding(4, 0) }]));
        Assert.NotNull(LampMerge.WhyNot([left, right with { BoardIndex = 1 }]));
    }
}
