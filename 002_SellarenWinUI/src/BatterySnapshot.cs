using System;

namespace Sellaren.WinUI;

/// <summary>
/// One saved battery NVRAM snapshot: a named, timestamped copy of a battery image,
/// stored as a file pair under &lt;battery dir&gt;/snapshots/ — the raw battery bytes
/// (<see cref="BatteryPath"/>) beside a tiny JSON sidecar (<see cref="MetadataPath"/>).
/// </summary>
internal sealed record BatterySnapshot(
    string Id,
    string Name,
    DateTime CapturedUtc,
    string BatteryPath,
    string MetadataPath);
