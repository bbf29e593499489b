namespace Sellaren.Layout.ReelSymbols;

/// <summary>
/// Everything one machine's Reels tab builds from, captured once for an open. Reading a bundle
/// from the disk cache hands back its fresh manifest and profile JSON here, so the tab reads
/// those beside the manifest it was handed instead of re-reading the package it was handed -
/// the next open reads the disk again, and the two are one entry.
/// </summary>
/// <param name="Manifest">The machine's manifest.</param>
/// <param name="ProfileJson">The machine's profile, read from the package.</param>
/// <param name="BundlePath">The bundle the texture resolver looks sprites up in.</param>
public sealed record ReelSymbolState(
    LayoutManifest Manifest,
    string ProfileJson,
    string? BundlePath = null);
