namespace Sellaren.WinUI;

/// <summary>
/// Metadata recorded for each saved emulator state.
/// </summary>
internal sealed record SaveState(
    string Id,
    string Name,
    DateTime CapturedUtc,
    string RomSha,
    string ProfileName,
    long SpinIndex,
    int GamesPlayed,
    long WinningsTenP,
    string StatePath,
    string MetadataPath);
