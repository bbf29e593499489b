/*
 * Builds linked club layouts from a master cabinet and a seat cabinet, then checks that player
 * stations survive a bundle round trip with their own DIP byte, entry prefix and identity, and
 * that stations can be added and removed only within limits. Cabinet gives each manifest a
 * one-byte ROM named after its id.
 */
using Sellaren.Layout;
using Sellaren.Layout.Linked;
using Xunit;

namespace Sellaren.Tests.Layout;

public class ClubLayoutTests
{
    private static LayoutBundle Cabinet(string id, byte? dip) =>
        new(new LayoutManifest { Id = id, DipSwitches = dip }, roms: new() { [id + ".bin"] = [1] });

    [Fact]
    public void ClubOfStationsSavesAndReadsBackWithEachPlayersDipAndPrefix()
    {
        var club = ClubAssembler.Build(Cabinet("master", 0x01), Cabinet("seat", 0xC7), playerCount: 3, assignPlayerDips: true);

        using var stream = new MemoryStream();
        LayoutBundleWriter.Write(club, stream);
        stream.Position = 0;
        var back = LayoutBundleReader.Read(stream);

        // The master carries no prefix, so null is shown as "master", and players get node1/
        // onward.
        Assert.Equal(["master", "node1/", "node2/", "node3/"], back.Manifest.Nodes.Select(n => n.EntryPrefix ?? "master"));
        Assert.Equal(NodeRole.Master, back.Manifest.Nodes[0].Role);
        // Players 1, 2 and 3 take DIP indexes 4, 2 and 6 in bits 3 to 5; the other bits stay.
        Assert.Equal([(byte)0xE7, (byte)0xD7, (byte)0xF7], back.Nodes.Select(n => n.Manifest.DipSwitches!.Value));
        // 0xC7 is 1100_0111 with bits 3 to 5 clear, so indexes 4, 2 and 6 add 0x20, 0x10 and 0x30
        // in the check above; each station, though copied from the same seat, gets an id of its
        // own.
        Assert.Equal(3, back.Nodes.Select(n => n.Manifest.Id).Distinct().Count());
        Assert.All(back.Nodes, n => Assert.True(n.Roms.ContainsKey("seat.bin")));
    }

    [Fact]
    public void StationsAreAddedUpToSixAndRemovedDownToOneWithThePrefixesRenumbered()
    {
        var club = ClubAssembler.Build(Cabinet("master", null), Cabinet("seat", null), playerCount: 2, assignPlayerDips: false);
        var firstId = club.Nodes[0].Manifest.Id;

        var fewer = ClubAssembler.RemoveStation(club, 0, assignPlayerDips: false);
        // After the first station is removed, the one left is renumbered node1/ and the club keeps
        // its id.
        Assert.Equal(["node1/"], fewer.Manifest.Nodes.Skip(1).Select(n => n.EntryPrefix));
        Assert.DoesNotContain(firstId, fewer.Nodes.Select(n => n.Manifest.Id));
        Assert.Equal(club.Manifest.Id, fewer.Manifest.Id);
        // A club with one station left refuses any further removal.
        Assert.Throws<InvalidOperationException>(() => ClubAssembler.RemoveStation(fewer, 0, false));

        var full = club;
        while (ClubAssembler.CanAddStation(full))
            full = ClubAssembler.AddStation(full, assignPlayerDips: false);
        Assert.Equal(ClubAssembler.MaxPlayers, full.Nodes.Count);
        Assert.Throws<InvalidOperationException>(() => ClubAssembler.AddStation(full, false));
    }

    [Fact]
    public void RemoveStationOnTheLastSeatTakesOffTheLastStation()
    {
        // The seat the window's Remove station passes: seats are numbered from the master at 1.
        var club = ClubAssembler.Build(Cabinet("master", null), Cabinet("seat", null), playerCount: 2, assignPlayerDips: false);
        var linked = LinkedLayouts.For(club)!;
        var first = club.Nodes[0].Manifest.Id;

        // Seats counts the master as seat 1, so two stations give a count of 3, which names the
        // last station.
        var fewer = linked.RemoveStation(club, linked.Seats(club).Count);

        Assert.Equal([first], fewer.Nodes.Select(n => n.Manifest.Id));
    }
}
