namespace Sellaren.Layout;

/// <summary>
/// Assemble a club cabinet: one master node plus up to <see cref="MaxPlayers"/> station
/// nodes. The assembler mints node ids and prefixes, optionally assigns each station a
/// distinct player DIP, and rebuilds the root manifest's <see cref="LayoutNode"/> list
/// in station order.
/// </summary>
public static class ClubAssembler
{
    /// <summary>The most stations a club can carry.</summary>
    public const int MaxPlayers = 6;

    /// <summary>The bits of a station's DIP byte that hold its player value.</summary>
    public const byte PlayerDipMask = 0x38;

    public enum ClubCompatibility
    {
        /// <summary>A known-good pairing.</summary>
        Linkable,

        /// <summary>
        /// Not a pairing known to link — nothing confirms it works,
        /// but the choice is <em>permitted</em> and reported as Unknown, never refused.
        /// </summary>
        Unknown,
    }

    /// <summary>Pairings known to work.</summary>
    private static readonly (string Master, string Station)[] LinkablePairs =
    {
        ("osr_master", "osr_community_station"),
        ("oxo_master", "oxo_slave"),
    };

    public static ClubCompatibility Compatibility(string? masterCatalogueId, string? stationCatalogueId)
    {
        // The test ignores case. A null id never matches, so it reports Unknown.
        return LinkablePairs.Any(pair =>
                string.Equals(pair.Master, masterCatalogueId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(pair.Station, stationCatalogueId, StringComparison.OrdinalIgnoreCase))
            ? ClubCompatibility.Linkable
            : ClubCompatibility.Unknown;
    }

    /// <summary>Only this station reads a player DIP, so only it is ever assigned one.</summary>
    /// <param name="stationCatalogueId">The station manifest's catalogue id.</param>
    public static bool UsesPlayerDip(string? stationCatalogueId) =>
        string.Equals(stationCatalogueId, "osr_community_station", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The player value sits in the bits of <see cref="PlayerDipMask"/>; replace those
    /// bits and keep the rest of the DIP byte.
    /// </summary>
    public static byte WithPlayerDip(byte dip, int playerDipIndex) =>
        (byte)((dip & ~PlayerDipMask) | ((playerDipIndex & 0x07) << 3));

    /// <summary>Player DIP value per player number, 1–6: 4, 2, 6, 1, 5, 3.</summary>
    private static readonly int[] PlayerDipIndexTable = [4, 2, 6, 1, 5, 3];

    /// <summary>
    /// Valid only for 1..6; any other number throws. The callers never pass more than MaxPlayers
    /// stations.
    /// </summary>
    private static int PlayerDipIndexFor(int playerNumber) => PlayerDipIndexTable[playerNumber - 1];

    /// <summary>Build a fresh club bundle carrying <paramref name="playerCount"/> stations (<c>1..6</c>).</summary>
    public static LayoutBundle Build(
        LayoutBundle masterBundle,
        LayoutBundle stationBundle,
        int playerCount,
        bool assignPlayerDips)
    {
        ArgumentNullException.ThrowIfNull(masterBundle);
        ArgumentNullException.ThrowIfNull(stationBundle);

        // Out-of-range counts are clamped, not refused: 0 becomes 1 and 9 becomes 6.
        playerCount = Math.Clamp(playerCount, 1, MaxPlayers);

        var clubId = NewId();
        // The master takes the club id. Its node list is emptied here and rebuilt by Reassemble.
        var master = new LayoutBundle(
            masterBundle.Manifest with { Id = clubId, Nodes = Array.Empty<LayoutNode>() },
            Copy(masterBundle.Assets),
            Copy(masterBundle.Roms)) { ProfileJson = masterBundle.ProfileJson };

        var stations = new List<LayoutBundle>(playerCount);
        for (var i = 0; i < playerCount; i++)
            stations.Add(CloneStation(stationBundle, NewId(), stationBundle.Manifest.DipSwitches));

        return Reassemble(master, stations, assignPlayerDips);
    }

    /// <summary>Add one more station in place, keeping the club's id. Throws past <see cref="MaxPlayers"/>.</summary>
    public static LayoutBundle AddStation(LayoutBundle club, bool assignPlayerDips)
    {
        ArgumentNullException.ThrowIfNull(club);
        if (!CanAddStation(club))
            throw new InvalidOperationException(
                $"A club can carry at most {MaxPlayers} stations.");

        var stations = club.Nodes.ToList();
        var source = stations[^1]; // clone the last station so a fresh cabinet inherits its artwork
        stations.Add(CloneStation(source, NewId(), source.Manifest.DipSwitches));

        return Reassemble(club, stations, assignPlayerDips);
    }

    /// <summary>Remove a station by zero-based index. Throws if only one station would remain.</summary>
    public static LayoutBundle RemoveStation(LayoutBundle club, int stationIndex, bool assignPlayerDips)
    {
        ArgumentNullException.ThrowIfNull(club);
        // Checked before the index, so a one-station club throws InvalidOperationException even
        // for a bad index.
        if (!CanRemoveStation(club))
            throw new InvalidOperationException("A club must keep at least one station.");
        // The unsigned cast rejects negative indexes in the same comparison.
        if ((uint)stationIndex >= (uint)club.Nodes.Count)
            throw new ArgumentOutOfRangeException(nameof(stationIndex));

        var stations = club.Nodes.ToList();
        // Later stations move down a place; Reassemble gives them new player numbers, prefixes and
        // DIPs.
        stations.RemoveAt(stationIndex);

        return Reassemble(club, stations, assignPlayerDips);
    }

    /// <summary>
    /// Counts station bundles only; Manifest.Nodes also holds the master node.
    /// </summary>
    public static bool CanAddStation(LayoutBundle club) => club.Nodes.Count < MaxPlayers;
    public static bool CanRemoveStation(LayoutBundle club) => club.Nodes.Count > 1;

    /// <summary>
    /// Copy a club bundle, minting fresh node and bundle ids throughout, so the copy
    /// never collides with the original. Only for a bundle that already carries nodes.
    /// </summary>
    public static LayoutBundle CloneWithFreshIds(LayoutBundle club)
    {
        ArgumentNullException.ThrowIfNull(club);
        if (!club.IsMultiNode)
            throw new InvalidOperationException(
                "CloneWithFreshIds is only for a multi-node club bundle.");

        var rootId = NewId();
        var nodes = new List<LayoutNode>(club.Manifest.Nodes.Count);
        var stations = new List<LayoutBundle>(club.Nodes.Count);
        var i = 0;
        foreach (var node in club.Manifest.Nodes)
        {
            // Only the master node has a null prefix. Stations are paired with club.Nodes in
            // manifest order, so the two lists must line up.
            if (node.EntryPrefix is null)
            {
                nodes.Add(node with { Id = rootId });
                continue;
            }

            var newId = NewId();
            nodes.Add(node with { Id = newId });
            // Throws if the manifest has more prefixed nodes than club.Nodes holds.
            var station = club.Nodes[i++];
            stations.Add(new LayoutBundle(station.Manifest with
            {
                Id = newId,
                Nodes = Array.Empty<LayoutNode>()
            }, Copy(station.Assets), Copy(station.Roms))
            { ProfileJson = station.ProfileJson });
        }

        var manifest = club.Manifest with { Id = rootId, Nodes = nodes };
        return new LayoutBundle(manifest, Copy(club.Assets), Copy(club.Roms), stations)
        { ProfileJson = club.ProfileJson }.WithOtherEntries(club.OtherEntries);
    }

    /// <summary>Rebuild the club around a new station list, reassigning player DIPs when asked.</summary>
    private static LayoutBundle Reassemble(
        LayoutBundle master,
        IReadOnlyList<LayoutBundle> stations,
        bool assignPlayerDips)
    {
        // The master node always comes first, with player 0 and a null prefix; CloneWithFreshIds
        // depends on that null prefix.
        var nodes = new List<LayoutNode>(stations.Count + 1)
        {
            new(NodeRole.Master, 0, master.Manifest.Id, null, master.Manifest.DipSwitches)
        };
        var stationBundles = new List<LayoutBundle>(stations.Count);

        for (var i = 0; i < stations.Count; i++)
        {
            var playerNumber = i + 1; // 1-based for display and DIP assignment
            var station = stations[i];

            // A null DIP starts from 0x00. For example, 0xC7 for player 1 (value 4) becomes 0xE7;
            // bits outside 0x38 are untouched.
            byte? dip = assignPlayerDips
                ? WithPlayerDip(station.Manifest.DipSwitches ?? 0x00, PlayerDipIndexFor(playerNumber))
                : station.Manifest.DipSwitches;

            // The prefix follows the station's position, so after a removal node3/ becomes node2/.
            var prefix = $"node{playerNumber}/";
            var manifest = station.Manifest with
            {
                DipSwitches = dip,
                Nodes = Array.Empty<LayoutNode>()
            };

            // Assets and Roms are handed on as given, not passed through Copy as in Build and
            // CloneStation.
            var bundle = new LayoutBundle(manifest, station.Assets, station.Roms)
            { ProfileJson = station.ProfileJson };
            stationBundles.Add(bundle);
            nodes.Add(new LayoutNode(NodeRole.Slave, playerNumber, manifest.Id, prefix, dip));
        }

        // Keeps the master manifest's id, so AddStation and RemoveStation leave the club id
        // unchanged.
        var clubManifest = master.Manifest with { Nodes = nodes };
        return new LayoutBundle(clubManifest, master.Assets, master.Roms, stationBundles)
        { ProfileJson = master.ProfileJson }.WithOtherEntries(master.OtherEntries);
    }

    /// <summary>
    /// Rebuild one station as its own member of the club under a fresh id; its assets
    /// and ROMs are copied unchanged.
    /// </summary>
    private static LayoutBundle CloneStation(LayoutBundle station, string id, byte? dip)
    {
        var manifest = station.Manifest with
        {
            Id = id,
            DipSwitches = dip,
            Nodes = Array.Empty<LayoutNode>()
        };
        return new LayoutBundle(manifest, Copy(station.Assets), Copy(station.Roms))
        { ProfileJson = station.ProfileJson };
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// This is a new dictionary, but the byte arrays are shared. Source keys that differ only by
    /// case make the constructor throw.
    /// </summary>
    private static Dictionary<string, byte[]> Copy(IReadOnlyDictionary<string, byte[]> source) =>
        new(source, StringComparer.OrdinalIgnoreCase);
}
