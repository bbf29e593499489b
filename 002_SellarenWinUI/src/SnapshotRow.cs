namespace Sellaren.WinUI;

/// <summary>
/// One snapshot as a row in the rollback list, with its capture time in local time.
/// </summary>
internal sealed class SnapshotRow : IRollbackRow<BatterySnapshot>
{
    public SnapshotRow(BatterySnapshot snapshot)
    {
        Snapshot = snapshot;
        // Formatted once, using the current culture's day and month names; a later time zone
        // change isn't reflected.
        Captured = snapshot.CapturedUtc.ToLocalTime().ToString("ddd d MMM yyyy, HH:mm");
    }

    public BatterySnapshot Snapshot { get; }

    public BatterySnapshot Item => Snapshot;

    public string Id => Snapshot.Id;

    public string Name => Snapshot.Name;

    public string Captured { get; }
}
