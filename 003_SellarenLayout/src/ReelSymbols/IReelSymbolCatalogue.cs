namespace Sellaren.Layout.ReelSymbols;
/// <summary>
/// A machine's reel-symbol artwork in the reel view's hands.
/// </summary>
public interface IReelSymbolCatalogue
{
    /// <summary>The editor's page for each group of symbols.</summary>
    IReadOnlyList<ReelSymbolGroup> Groups(ReelSymbolState state);

    /// <summary>
    /// The on-disk file that will serve a symbol's artwork, or null when no file
    /// carries that exact name.
    /// </summary>
    string ArtworkPath(
        ReelSymbolState state,
        IReadOnlyCollection<string> bundleAssets,
        int reelIndex,
        string symbolName);

    /// <summary>The user file behind a slot, or null while it still serves the bundle.</summary>
    string ReplacementPath(ReelSymbolState state, ReelSymbolRow row);

    /// <summary>
    /// Every member takes the state as an argument, so callers must carry on with the state this
    /// returns. The change only shows through that returned state. An implementation has to supply
    /// this member and the four above it. Strips, EditStrip and CutBand already have bodies here:
    /// by default they return no cards or throw InvalidOperationException.
    /// </summary>
    ReelSymbolState SetReplacement(ReelSymbolState state, ReelSymbolRow row, string assetPath);

    /// <summary>Records a name the operator typed for a slot.</summary>
    ReelSymbolState Rename(ReelSymbolState state, ReelSymbolGroup group, ReelSymbolRow row, string newName);

    /// <summary>
    /// The reel bands behind a group, one card per reel. Empty unless a catalogue
    /// provides them.
    /// </summary>
    public IReadOnlyList<ReelStripCard> Strips(ReelSymbolState state, ReelSymbolGroup group)
        => Array.Empty<ReelStripCard>();

    /// <summary>Changes one reel's band; unsupported unless a catalogue provides it.</summary>
    public ReelSymbolState EditStrip(ReelSymbolState state, ReelSymbolGroup group, int reel, ReelStripChange change)
        => throw new InvalidOperationException("This machine's reel bands cannot be entered by hand.");

    /// <summary>Cuts a reel's band into symbols; unsupported unless a catalogue provides it.</summary>
    public ReelSymbolState CutBand(
        ReelSymbolState state,
        ReelSymbolGroup group,
        int reel,
        ReelBandCutRequest request)
        => throw new InvalidOperationException("This machine's reel bands cannot be cut into symbols.");
}
