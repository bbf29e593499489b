namespace Sellaren.Layout.Library.Identity;

/// <summary>
/// One machine of a variant bundle (plan 8): the variant's id, the fingerprint of its
/// game ROMs and how many of them there are. Machine 0 mirrors the top-level identity.
/// </summary>
public sealed record LayoutMachine(string VariantId, string Fingerprint, int GameRomCount);
