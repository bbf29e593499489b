using System.Collections.Immutable;

namespace Sellaren.Cabinet;

/// <summary>
/// What a bet is offered to pay back, measured while it was booked rather
/// than recalled from the paytable: the pence staked, and the pence staked
/// scaled by the percent the game was set to at the moment of booking.
/// </summary>
public readonly record struct ExpectedReturn(long StakedPence, long StakePercentPence)
{
    /// <summary>
    /// Both totals are zero, so HasStakes is false and TargetPercent is null.
    /// </summary>
    public static ExpectedReturn None => default;

    /// <summary>Anything has been booked, which is the only state in which
    /// <see cref="TargetPercent"/> is defined.
    /// </summary>
    public bool HasStakes => StakedPence > 0;

    /// <summary>Pence the stakes are expected to pay back, which after a run
    /// of discounted rounds is not the pence that was staked.</summary>
    public double ExpectedPence => (double)StakePercentPence / 100;

    /// <summary>The game's percent over the whole stretch, null when nothing
    /// has been staked.</summary>
    public double? TargetPercent => StakedPence > 0
        ? (double)StakePercentPence / StakedPence
        : null;

    /// <summary>
    /// Example: 200 pence at 90 percent gives StakePercentPence 18000 and ExpectedPence 180.
    /// </summary>
    public static ExpectedReturn AtPercent(long stakedPence, int percent) =>
        new(stakedPence, stakedPence * percent);

    /// <summary>
    /// Each stake carries the percent in force when it was booked, so mixed percents average by
    /// stake. Example: 100 at 90 then 100 at 80 gives 200 and 17000, a TargetPercent of 85.
    /// </summary>
    public ExpectedReturn Book(long stakePence, int percent) =>
        new(StakedPence + stakePence, StakePercentPence + stakePence * percent);

    /// <summary>Left in the cabinet rather than owed to the player: positive
    /// when it kept more than its odds money, negative when it paid above
    /// odds, zero when the two agree to the penny.</summary>
    public long DriftPence(long paidPence) =>
        (long)Math.Round(ExpectedPence) - paidPence;

    /// <summary>
    /// Adds both totals field by field, so combining two stretches keeps their weighting.
    /// </summary>
    public static ExpectedReturn operator +(ExpectedReturn left, ExpectedReturn right) =>
        new(left.StakedPence + right.StakedPence, left.StakePercentPence + right.StakePercentPence);

    /// <summary>
    /// Taking an earlier snapshot from a later one leaves just the stretch in between.
    /// </summary>
    public static ExpectedReturn operator -(ExpectedReturn left, ExpectedReturn right) =>
        new(left.StakedPence - right.StakedPence, left.StakePercentPence - right.StakePercentPence);
}

/// <summary>
/// Accumulates an <see cref="ExpectedReturn"/> across host slices. One bet,
/// regardless of how many slices its credits were paid out across, is
/// booked exactly once.
/// </summary>
public sealed class ExpectedReturnBook
{
    /// <summary>
    /// The last cumulative staked reading, whether or not its growth was booked.
    /// </summary>
    private long _staked;

    public ExpectedReturn Total { get; private set; }

    /// <summary>Paid to the player, regardless of how it arrived.</summary>
    public long WonPence { get; private set; }

    /// <summary>The last valid percent the frame carried for the game, null
    /// until one was seen.</summary>
    public int? GamePercent { get; private set; }

    /// <summary>Staked but never booked, because neither the frame nor the port
    /// carried the percent the game was set to.</summary>
    public long UnbookedPence { get; private set; }

    /// <summary>Left in the cabinet rather than owed to the player: positive
    /// when it kept more than its odds money, negative when it has paid above
    /// odds.</summary>
    public long DriftPence => Total.DriftPence(WonPence);

    /// <summary>
    /// Books what the machine staked beyond what it took before, and takes
    /// what it has paid out as read.
    /// <para>
    /// <paramref name="fixedPercent"/> is used where the frame carries no
    /// valid percent of its own; a percent outside 1 to 100 counts as none.
    /// </para>
    /// </summary>
    public void Observe(StakeReading reading, int? fixedPercent)
    {
        // The game's current choice carried on the frame beats one the port
        // declared once at startup.
        int? declared = Valid(reading.GamePercent);
        // Only growth is booked, so a reading that repeats across slices adds nothing. A drop
        // books nothing and only rebases the counter.
        if (reading.StakedPence > _staked)
        {
            long gross = reading.StakedPence - _staked;
            // Uses the frame's percent first, then the fixed one. With neither, Total never
            // assumes a percent.
            if ((declared ?? Valid(fixedPercent)) is int percent)
            {
                Total = Total.Book(gross, percent);
            }
            else
            {
                UnbookedPence += gross;
            }
        }

        // Rebases even when nothing was booked, so unbooked pence are not booked later once a
        // percent appears.
        _staked = reading.StakedPence;
        // The won counter is cumulative, so it replaces the old value instead of adding to it.
        WonPence = reading.WonPence;
        // A frame without a valid percent leaves the last one seen in place.
        if (declared is not null) GamePercent = declared;
    }

    /// <summary>
    /// Zero, negatives and anything above 100 all count as no percent.
    /// </summary>
    private static int? Valid(int? percent) =>
        percent is int value && value is > 0 and <= 100 ? percent : null;
}

/// <summary>
/// One hopper's cumulative accounting for the current stretch.
/// </summary>
public sealed record HopperReading(long CoinsPaid, bool MotorOn, int PencePerCoin)
{
    /// <summary>
    /// Whether the port reports the motor line at all; on unless a port says
    /// otherwise.
    /// </summary>
    public bool ReportsMotor { get; init; } = true;
}
