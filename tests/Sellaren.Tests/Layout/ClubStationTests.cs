using Sellaren.Layout;
using Sellaren.Layout.Linked;
using Xunit;

namespace Sellaren.Tests.Layout;

/// <summary>Issue 17 (J30): Remove Station on a saved club.</summary>
public class ClubStationTests
{
    // MainWindow.RemoveLinkedStationAsync needs a window; this drives the seat it now passes (the
    // count of the board's own Seats) through the board's own RemoveStation.
    [Fact]
    public void RemoveStationOnTheLastSeatTakesOffTheLastStation()
    {
        var cabinet = new LayoutBundle(new LayoutManifest { Id = "c", Board = "electrocoin" }, roms: new() { ["c.bin"] = [1] });
        var club = ClubAssembler.Build(cabinet, cabinet, playerCount: 2, assignPlayerDips: false);
        var linked = LinkedLayouts.For(club)!;
        var first = club.Nodes[0].Manifest.Id;

        var fewer = linked.RemoveStation(club, linked.Seats(club).Count);

        Assert.Equal([first], fewer.Nodes.Select(n => n.Manifest.Id));
    }
}
