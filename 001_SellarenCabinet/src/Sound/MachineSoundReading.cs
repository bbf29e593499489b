using System.Collections.Generic;
using Sellaren.Core;

namespace Sellaren.Cabinet.Sound;

/// <summary>
/// The sound-relevant subset of one machine frame, lifted to primitives so the sound director
/// can be driven through <see cref="MachineSoundDirector.Update(in MachineSoundReading, long)"/>
/// without a <see cref="CabinetFrame"/>.
/// </summary>
/// <param name="Audible">False when the frame will not be delivered at all (turbo, or a
/// jump that dropped it); the director then re-baselines instead of playing catch-up (§30.11).</param>
/// <param name="CoinsAccepted">Cabinet-wide accepted-coin counter, including the coins moved to
/// the cashbox; the director subtracts <paramref name="CoinsToCashbox"/> growth before playing
/// the coin-in sound, so a cashbox move does not ring both samples.</param>
/// <param name="CoinsToCashbox">Coins moved to the cashbox; their growth plays the coin-drop sound.</param>
/// <param name="CoinsRefused">Summed rejected/refused inserts.</param>
/// <param name="HopperCoins">Each hopper's own coins-paid counter.</param>
/// <param name="HopperMotor">Whether any hopper reports its motor on, where the cabinet reports
/// the motor line; null where no hopper reports it, so the director derives the motor from coin
/// deltas instead.</param>
/// <param name="MeterPulses">The meter pulse counter; each pulse is one paced meter click.</param>
/// <param name="ReelPositions">The <b>driven</b> reels' positions, in slot order: a slot that
/// drives no stepper is dropped here, because it never steps and would never read as spinning.</param>
/// <param name="Slides">The payout slide readings, paced or unpaced (§30.13), or null when the
/// cabinet has no slides at all.</param>
public readonly record struct MachineSoundReading(
    bool Audible,
    long CoinsAccepted,
    long CoinsToCashbox,
    long CoinsRefused,
    IReadOnlyList<long> HopperCoins,
    bool? HopperMotor,
    long MeterPulses,
    IReadOnlyList<int> ReelPositions,
    PayoutSlideReading? Slides)
{
    /// <summary>Takes the sound-relevant subset of <paramref name="frame"/>.</summary>
    /// <param name="frame">The latest published machine frame.</param>
    /// <param name="audible">Whether that frame will actually be delivered.</param>
    public static MachineSoundReading From(CabinetFrame frame, bool audible)
    {
        System.ArgumentNullException.ThrowIfNull(frame);

        // Coins-paid values go into a fresh array, so later frames do not alter this reading.
        long[] coins = new long[frame.Hoppers.Count];
        bool anyMotorReading = false;
        bool anyMotorOn = false;
        for (int index = 0; index < coins.Length; index++)
        {
            HopperReading hopper = frame.Hoppers[index];
            coins[index] = hopper.CoinsPaid;
            if (hopper.ReportsMotor)
            {
                anyMotorReading = true;
                // Only reporting hoppers count, and any one of them being on turns the motor on.
                anyMotorOn |= hopper.MotorOn;
            }
        }

        // Any hopper reporting its motor line decides; with hoppers but none reporting, the
        // director derives the motor from coin deltas, and a frame without hoppers has it off.
        bool? hopperMotor = anyMotorReading || coins.Length == 0 ? anyMotorOn : null;

        return new MachineSoundReading(
            audible,
            frame.CoinsAccepted,
            frame.CoinsToCashbox,
            frame.CoinsReturned,
            coins,
            hopperMotor,
            frame.MeterPulses,
            DrivenPositions(frame.ReelPositions, frame.ReelsDriven),
            frame.PayoutSlides);
    }

    /// <summary>Filters a positions buffer down to the driven reels; null <paramref name="driven"/> means every reel slot is driven.</summary>
    private static IReadOnlyList<int> DrivenPositions(int[] positions, IReadOnlyList<bool>? driven)
    {
        if (driven is null)
        {
            // The frame's own array is returned without a copy; the director copies positions into
            // its own buffer.
            return positions;
        }

        List<int> result = new(positions.Length);
        for (int index = 0; index < positions.Length; index++)
        {
            // Slots beyond the end of the driven list count as not driven.
            if (index < driven.Count && driven[index])
            {
                result.Add(positions[index]);
            }
        }

        return result;
    }
}
