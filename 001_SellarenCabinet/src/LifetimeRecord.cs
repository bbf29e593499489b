namespace Sellaren.Cabinet;

/// <summary>
/// The cabinet's all-time coin-in and coin-out, with the meter
/// readings they were saved against, named so the fields cannot
/// trade places.
/// </summary>
public readonly record struct LifetimeRecord(
    long WageredPence,
    long WinningsPence,
    long MetersTakenPence,
    long MetersPaidPence)
{
    /// <summary>
    /// A record read back from storage, each field clamped to zero at
    /// the floor.  <c>null</c> when any field is missing — a record
    /// that cannot seed a meter is no record at all.
    /// </summary>
    public static LifetimeRecord? FromSaved(
        long? wageredPence,
        long? winningsPence,
        long? metersTakenPence,
        long? metersPaidPence) =>
        wageredPence is { } wagered && winningsPence is { } winnings &&
        metersTakenPence is { } metersTaken && metersPaidPence is { } metersPaid
            ? new LifetimeRecord(
                Math.Max(0, wagered),
                Math.Max(0, winnings),
                Math.Max(0, metersTaken),
                Math.Max(0, metersPaid))
            : null;

    /// <summary>
    /// The first lifetime totals of a launch: the saved record plus
    /// the meters' gain past the readings it was saved against
    /// (never negative), or the meters alone when there is no saved
    /// record.
    /// </summary>
    public static (long WageredPence, long WinningsPence) LaunchSeed(
        LifetimeRecord? saved,
        long metersTakenPence,
        long metersPaidPence) =>
        saved is { } record
            ? (record.WageredPence + Math.Max(0, metersTakenPence - record.MetersTakenPence),
               record.WinningsPence + Math.Max(0, metersPaidPence - record.MetersPaidPence))
            : (metersTakenPence, metersPaidPence);
}
