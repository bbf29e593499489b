using Sellaren.Core.Buttons;

namespace Sellaren.Cabinet.Boards.Epoch;

/// <summary>
/// Reads a frame the Epoch way: the meters its firmware keeps, in the counts they hold.
/// </summary>
/// <remarks>
/// A meter the frame does not carry reads as nothing rather than as a zero it never counted.
/// </remarks>
public sealed class EpochReadouts : IBoardReadouts
{
    /// <summary>The meter counting cash paid in.</summary>
    public const int CashInMeter = 0;
    /// <summary>The meter counting cash paid out.</summary>
    public const int CashOutMeter = 1;

    /// <summary>The meter counting tokens paid in.</summary>
    public const int TokenInMeter = 2;
    /// <summary>The meter counting tokens paid out.</summary>
    public const int TokenOutMeter = 3;

    /// <inheritdoc />
    public DiagnosticsReadings Read(CabinetFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        // Read once because WinningsTenP needs it in pence. For example, 37 steps give 370p, and a
        // missing meter counts as 0p there.
        int? cashOut = Steps(frame, CashOutMeter);

        // Cash in and the winnings are reported in ten-pence steps.
        return new DiagnosticsReadings
        {
            CashMeter = (int?)Math.Min(int.MaxValue, frame.CoinsInPence / 10),
            CashOut = cashOut,
            WinningsTenP = CoinTallyReadouts.WinningsPence(frame, (cashOut ?? 0L) * 10L) / 10,
            TokensIn = Steps(frame, TokenInMeter),
            TokensOut = Steps(frame, TokenOutMeter),
            TargetPercent = frame.TargetPercent ?? 0,
            LaunchExpectedReturn = frame.ExpectedReturn,
        }.WithTally(frame);
    }

    /// <summary>
    /// A meter index beyond the frame's counts reads null rather than 0. A count is capped at
    /// int.MaxValue before the cast.
    /// </summary>
    private static int? Steps(CabinetFrame frame, int meter) => meter < frame.MeterCounts.Length
        ? (int)Math.Min(int.MaxValue, frame.MeterCounts[meter])
        : null;
}
