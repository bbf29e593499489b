using System.Text.Json;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Layout.Linked;

namespace Sellaren.Layout.Boards.Electrocoin;

/// <summary>
/// The club rules for Electrocoin: a top box as master, linked to one to six player stations.
/// </summary>
public sealed class ElectrocoinLinkedLayouts : ILinkedLayouts
{
    public string BoardKey => "electrocoin";

    /// <summary>One station is enough to make a club; six is the most it holds.</summary>
    public int MinStations => 1;

    public int MaxStations => 6;

    /// <summary>A club always has a master.</summary>
    public bool AllowsNoMaster => false;

    public bool IsLinked(LayoutBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        return bundle.IsMultiNode;
    }

    public IReadOnlyList<LinkedSeat> Seats(LayoutBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        var seats = new List<LinkedSeat>();
        var nodes = bundle.Manifest.Nodes;

        for (var i = 0; i < nodes.Count; i++)
        {
            var node = nodes[i];
            // A node with no entry prefix is the master; every other node is labelled by its
            // station index.
            var label = node.EntryPrefix == null ? "Top box (master)" : $"Station {node.StationIndex}";
            // Seat numbers start at 1 in manifest order; the last argument keeps the 0-based node
            // index.
            seats.Add(new LinkedSeat(i + 1, label, null, i));
        }
        return seats;
    }

    public BundleProfileHeals? Heals { get; set; }

    public string? ValidateSource(LayoutBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        if (bundle.IsMultiNode)
            return "That is already a club. Choose a single-machine layout (not a multi-player club) for each club node.";

        // A club node needs a game ROM and a profile that validates against it.
        var rom = bundle.GameRom();
        // Both a game ROM and a profile are needed; the profile is not checked until both are
        // present.
        if (rom == null || bundle.ProfileJson == null)
            return "The chosen bundle has no game ROM and profile, so it cannot be a club node.";

        try
        {
            // LoadValidated throws when the profile does not fit the ROM, and that message is
            // shown to the user.
            BundleProfileLoader.LoadValidated(rom, bundle.ProfileJson, Heals);
            return null;
        }
        catch (Exception ex)
        {
            return "The profile does not match the ROM: " + ex.Message;
        }
    }

    public LinkedPairCheck CheckPair(LayoutBundle? master, LayoutBundle station)
    {
        ArgumentNullException.ThrowIfNull(station);

        if (master == null)
            return LinkedPairCheck.Refuse("A club needs a master (top box) as well as a player station.");

        if (master.IsMultiNode || station.IsMultiNode)
            return LinkedPairCheck.Refuse("Choose a single-machine layout (not a multi-player club) for each club node.");

        // A pair the catalogue does not know as compatible still builds, with a warning.
        if (ClubAssembler.Compatibility(CatalogueId(master), CatalogueId(station)) != ClubAssembler.ClubCompatibility.Linkable)
            return LinkedPairCheck.Warn(
                "SELLAREN only models the box-to-station link for recognised master and station ROM pairs. " +
                "These two ROMs are not a recognised pair, so the club will be built and will open, but " +
                "the stations may not link to the top box.");

        return LinkedPairCheck.Allowed;
    }

    public LinkedSeating? SuggestSeating(LayoutBundle master, string? masterPath)
    {
        // No recording is mined for a seat; the club default is always suggested.
        return new LinkedSeating(3, "the club default");
    }

    public LayoutBundle Compose(LayoutBundle? master, LayoutBundle station, int stations)
    {
        ArgumentNullException.ThrowIfNull(station);
        if (master == null)
            throw new ArgumentNullException(nameof(master), "A club cannot be composed without a master.");

        // Only a game that reads its DIP as a player count gets the player DIP.
        return ClubAssembler.Build(master, station, stations,
            ClubAssembler.UsesPlayerDip(CatalogueId(station)));
    }

    public bool CanAddStation(LayoutBundle bundle) => ClubAssembler.CanAddStation(bundle);

    public bool CanRemoveStation(LayoutBundle bundle) => ClubAssembler.CanRemoveStation(bundle);

    public LayoutBundle AddStation(LayoutBundle bundle)
        => ClubAssembler.AddStation(bundle, UsesPlayerDip(bundle));

    public LayoutBundle RemoveStation(LayoutBundle bundle, int seat)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        // Seat 1 is the master; stations are seat 2 onwards.
        if (seat < 2 || seat > bundle.Nodes.Count + 1)
            throw new ArgumentOutOfRangeException(nameof(seat), "Seat 1 is the master; a station is seat 2 or higher.");

        return ClubAssembler.RemoveStation(bundle, seat - 2,
            UsesPlayerDip(bundle));
    }

    public LayoutBundle CloneForSaveAs(LayoutBundle bundle) => ClubAssembler.CloneWithFreshIds(bundle);

    /// <summary>
    /// The first node's catalogue id decides the player DIP for the whole club; a club with no
    /// nodes gets none.
    /// </summary>
    static bool UsesPlayerDip(LayoutBundle club)
        => club.Nodes.FirstOrDefault() is { } node && ClubAssembler.UsesPlayerDip(CatalogueId(node));

    /// <summary>
    /// Gives null for no profile, a non-object root, a missing or non-string catalogueId, or
    /// malformed JSON; a JsonException never escapes.
    /// </summary>
    static string? CatalogueId(LayoutBundle bundle)
    {
        if (bundle.ProfileJson == null) return null;
        try
        {
            using var json = JsonDocument.Parse(bundle.ProfileJson);
            return json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty("catalogueId", out var id)
                && id.ValueKind == JsonValueKind.String
                    ? id.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
