namespace Sellaren.WinUI.Updates;

/// <summary>What the update server publishes about the newest release.</summary>
/// <param name="Version">The release's version, such as "1.4.0".</param>
/// <param name="Notes">What changed, as the update dialog shows it.</param>
/// <param name="InstallerUrl">Where the release's installer is downloaded from.</param>
/// <param name="InstallerSha256">The installer's SHA-256, in hex; a download that does not match is refused.</param>
/// <param name="CorrectionsUrl">Where the published layout corrections table is, when one is published.</param>
public sealed record UpdateManifest(
    string Version,
    string? Notes,
    string InstallerUrl,
    string InstallerSha256,
    string? CorrectionsUrl = null);
