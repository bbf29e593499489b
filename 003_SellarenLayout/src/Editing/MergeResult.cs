namespace Sellaren.Layout.Editing;

/// <summary>
/// The merged lamp, and what its members came with that was left behind.
/// </summary>
/// <param name="Lamp">The merged lamp.</param>
/// <param name="MembersHadArtwork">Any member named artwork of its own; the merged lamp keeps none.</param>
/// <param name="MembersWereAnchored">Any member had a photo anchor; the merged lamp has none.</param>
public sealed record MergeResult(LampElement Lamp, bool MembersHadArtwork, bool MembersWereAnchored);
