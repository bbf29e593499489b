using System;
using System.Collections.Generic;
using System.Numerics;
using Sellaren.Core.Boards;
using Sellaren.Core.Money;
using Sellaren.Layout;

namespace Sellaren.Cabinet;

/// <summary>
/// One observation of the emulated cabinet - the snapshot plus the clock that produced it, so
/// <see cref="EmulatedUs"/> can be derived - plus the cabinet state the snapshot does not hold:
/// pays, the meters, the balances. Value equality, so two observations of the same cabinet
/// compare equal.
/// </summary>
/// <param name="MeterCounts">Per-port pulse counts; <see cref="MeterPulses"/> sums them.</param>
public sealed record CabinetFrame(
    long Sequence,
    CabinetSnapshot Snapshot,
    long ClockHz,
    long[] MeterCounts,
    long CoinsInPence,
    long CoinsReturned,
    int? CreditPence,
    int? BankPence,
    int? StakePence,
    int? TargetPercent,
    int? PacePercent,
    bool Paused,
    bool CoinLockout)
{
    /// <summary>The hopper readouts; empty unless the runtime passes them.</summary>
    public IReadOnlyList<HopperReading> Hoppers { get; init; } = [];

    /// <summary>The payout instrument readouts; null when not supplied, so <see cref="Payouts"/>
    /// falls back to the raw hopper list.</summary>
    public IReadOnlyList<HopperReading>? PayoutInstruments { get; init; }

    /// <summary>What the change-payout mechanism presents.</summary>
    public IReadOnlyList<HopperReading> Payouts => PayoutInstruments ?? Hoppers;

    /// <summary>Running total of change actually paid to the player (pence).</summary>
    public long ChangePaidPence { get; init; }

    /// <summary>Every coin accepted into the float.</summary>
    public long CoinsAccepted { get; init; }

    /// <summary>The float's excess swept to the cashbox.</summary>
    public long CoinsToCashbox { get; init; }

    /// <summary>The payout slides' reading.</summary>
    public PayoutSlideReading PayoutSlides { get; init; }

    /// <summary>The per-reel driven flags.</summary>
    public IReadOnlyList<bool> ReelsDriven { get; init; }

    /// <summary>The source board state, if any.</summary>
    public object? BoardState { get; init; }

    /// <summary>False while the displays have no settled rendering.</summary>
    public bool DisplaysSettled { get; init; } = true;

    /// <summary>Games played.</summary>
    public int GamesPlayed { get; init; }

    /// <summary>The money unit.</summary>
    public MoneyCurrency Currency { get; init; }

    /// <summary>Total staked.</summary>
    public long? StakedPence { get; init; }

    /// <summary>The program's unit-less "launched" note.</summary>
    public int? LaunchMoneyPence { get; init; }

    /// <summary>What the last game staked (pence).</summary>
    public int? LastStakePence { get; init; }

    /// <summary>The configured money meters' values in pence.</summary>
    public IReadOnlyList<int> MeterPence { get; init; }

    /// <summary>The analytics session's expected-return counters; null when no session is open.</summary>
    public ExpectedReturn? ExpectedReturn { get; init; }

    /// <summary>The cabinet variant's resolved display channel map.</summary>
    public DisplayMap Displays { get; init; } = DisplayMap.Empty;

    /// <summary>Raw LAMPS test-mode list scan; null when no LAMPS machine loaded.</summary>
    public byte[]? LampsScan { get; init; }

    /// <summary>LAMPS' device-id to brightness (0..1) map; null when no LAMPS machine
    /// loaded.</summary>
    public IReadOnlyDictionary<string, double>? NamedLamps { get; init; }

    /// <summary>The snapshot's lamp port bytes.</summary>
    public byte[] Lamps => Snapshot.Lamps;

    /// <summary>The reels' current positions.</summary>
    public int[] ReelPositions => Snapshot.ReelPositions;

    /// <summary>The alpha display's current message.</summary>
    public string AlphaText => Snapshot.AlphaText;

    /// <summary>The alpha display's current dim level.</summary>
    public int AlphaDuty => Snapshot.AlphaDuty;

    /// <summary>Emulated microseconds — cycles over the clock.</summary>
    public long EmulatedUs => ClockHz > 0 ? (long)(Snapshot.Cycles * (1_000_000.0 / ClockHz)) : 0;

    /// <summary>Coins the hoppers have paid out in total — the sum of their readouts.</summary>
    public long HopperCoinsPaid
    {
        get
        {
            var total = 0L;
            foreach (var hopper in Hoppers) total += hopper.CoinsPaid;
            return total;
        }
    }

    /// <summary>True when any hopper has its motor on.</summary>
    public bool AnyHopperMotorOn
    {
        get
        {
            // An empty hopper list reports no motor running.
            foreach (var hopper in Hoppers) if (hopper.MotorOn) return true;
            return false;
        }
    }

    /// <summary>Whether a specific hopper's motor is on.</summary>
    public bool HopperMotorOn(int hopper) => hopper >= 0 && hopper < Hoppers.Count && Hoppers[hopper].MotorOn;

    /// <summary>Pulses summed over every port.</summary>
    public long MeterPulses
    {
        get
        {
            var total = 0L;
            foreach (var count in MeterCounts) total += count;
            return total;
        }
    }

    /// <summary>The lamp's level: 0 off, 1 partly lit, 2 fully lit.</summary>
    public int LampLevel(LampRef lamp)
    {
        // An LED reference takes precedence over a name or an index.
        if (lamp.Led >= 0)
        {
            var word = Snapshot.LedColour(lamp.Led);
            // -1 is handled before LedBrightest, which returns 0 for any non-positive word and so
            // would read this lamp as off.
            if (word == -1) return 2;
            var brightest = LedBrightest(word);
            // The word 0x00FF8000 has brightest channel 255, so level 2. The word 0x00804000 has
            // brightest 128, so level 1.
            return brightest >= 255 ? 2 : brightest > 0 ? 1 : 0;
        }
        // LAMPS' device-id vocabulary: a named lamp's level follows its brightness.
        if (lamp.Name != null)
        {
            // An empty name, a missing map or an unknown name all read as off.
            if (lamp.Name.Length != 0 && NamedLamps != null && NamedLamps.TryGetValue(lamp.Name!, out var brightness))
                return brightness >= 1 ? 2 : brightness > 0 ? 1 : 0;
            // A named lamp never falls through to the index lookup, even when it also has an
            // index.
            return 0;
        }
        // A negative index with no LED and no name reads as off.
        if (lamp.Index < 0) return 0;
        var levels = Snapshot.LampLevels;
        if (levels != null)
        {
            // An index past the level array reads as off rather than throwing.
            if (lamp.Index >= levels.Length) return 0;
            var level = levels[lamp.Index];
            // Only exactly 255 counts as fully lit, so 254 is level 1.
            return level == 255 ? 2 : level > 0 ? 1 : 0;
        }

        // With no level array, the lamp is a plain on/off bit, so it is never level 1.
        return Snapshot.Lamp(lamp.Index) ? 2 : 0;
    }

    /// <summary>The lamp's brightness (0..1).</summary>
    public double LampBrightness(LampRef lamp)
    {
        if (lamp.Led >= 0)
        {
            var word = Snapshot.LedColour(lamp.Led);
            // A word of -1 reads as full brightness, matching level 2 in LampLevel.
            return word == -1 ? 1 : LedBrightest(word) / 255.0;
        }
        // Named lamps are clamped to 0..1 even though the map is documented as already in range.
        if (lamp.Name != null)
            return lamp.Name.Length != 0 && NamedLamps != null && NamedLamps.TryGetValue(lamp.Name!, out var brightness)
                ? Math.Clamp(brightness, 0, 1) : 0;
        if (lamp.Index < 0) return 0;
        var levels = Snapshot.LampLevels;
        if (levels != null)
        {
            // An index past the level array reads as zero brightness rather than throwing.
            if (lamp.Index >= levels.Length) return 0;
            var level = levels[lamp.Index];
            // Dividing by 256 keeps anything below 255 short of full. For example, 254 gives about
            // 0.992, and only 255 maps to exactly 1.
            return level == 255 ? 1 : level / 256.0;
        }

        // With no level array, brightness is all or nothing.
        return Snapshot.Lamp(lamp.Index) ? 1 : 0;
    }

    /// <summary>The RGB colour of an LED lamp, normalised so its brightest channel is full —
    /// true when lit, <paramref name="colour"/> the RGB to show.</summary>
    public bool TryLedColour(LampRef lamp, out LampBlendMixer.Argb colour)
    {
        // Assigned first so that every false return leaves the default colour.
        colour = default;
        if (lamp.Led < 0) return false;
        var word = Snapshot.LedColour(lamp.Led);
        var brightest = LedBrightest(word);
        // A word of -1 gives no colour even though LampLevel counts it as fully lit. A zero
        // brightest channel returns here, before the scale would divide by zero.
        if (word == -1 || brightest == 0) return false;
        // Scale so the brightest channel reaches full intensity.
        var scale = 255.0 / brightest;
        // Math.Min keeps the byte cast from wrapping should rounding land above 255.
        colour = new LampBlendMixer.Argb(
            255,
            (byte)Math.Min(255, Math.Round(((word >> 16) & 0xFF) * scale)),
            (byte)Math.Min(255, Math.Round(((word >> 8) & 0xFF) * scale)),
            (byte)Math.Min(255, Math.Round((word & 0xFF) * scale)));
        return true;
    }

    /// <summary>
    /// RGB colour a layout <see cref="Sellaren.Layout.LampBinding"/> lights with, or
    /// <c>false</c> when it has no LED; binding-aware form of
    /// <see cref="TryLedColour(LampRef, out LampBlendMixer.Argb)"/>, resolving the binding
    /// through <see cref="LampResolver"/>.
    /// </summary>
    public bool TryLedColour(Sellaren.Layout.LampBinding? binding, out LampBlendMixer.Argb colour)
    {
        // A null binding, or one without an LED, reports false without going through the resolver.
        if (binding is not { Led: not null })
        {
            colour = default;
            return false;
        }
        return TryLedColour(LampResolver.Resolve(binding), out colour);
    }

    /// <summary>The brightest of an LED word's three colour channels; 0 for non-positive words.</summary>
    private static int LedBrightest(int led)
        => led > 0 ? Math.Max((led >> 16) & 0xFF, Math.Max((led >> 8) & 0xFF, led & 0xFF)) : 0;

    /// <summary>
    /// A layout-bound lamp's level, in the 0-2 convention <see cref="LampLevel(LampRef)"/>
    /// uses; the binding is resolved through <see cref="LampResolver"/>.
    /// </summary>
    public int LampLevel(Sellaren.Layout.LampBinding binding)
    {
        // Unlike TryLedColour, a null binding throws here instead of reporting off.
        ArgumentNullException.ThrowIfNull(binding);
        return LampLevel(LampResolver.Resolve(binding));
    }

    /// <summary>The lamp a raw port/mask read sees, as the 0-2 level.</summary>
    public int LampLevel(int port, byte mask)
        => mask == 0 ? 0 : LampLevel(new LampRef(port * 8 + System.Numerics.BitOperations.TrailingZeroCount(mask), null));

    /// <summary>The <see cref="LampLevel(Sellaren.Layout.LampBinding)"/> analogue for
    /// brightness.</summary>
    public double LampBrightness(Sellaren.Layout.LampBinding binding)
    {
        // A null binding throws, matching LampLevel's binding overload.
        ArgumentNullException.ThrowIfNull(binding);
        return LampBrightness(LampResolver.Resolve(binding));
    }

    /// <summary>
    /// A display channel's current segment bytes, resolved through <see cref="Displays"/>.
    /// </summary>
    public byte[] SegmentsFor(int channel) => SegmentsFor(Displays.Resolve(channel));

    /// <summary>The source representation's current segment bytes.</summary>
    public byte[] SegmentsFor(SegmentSource source) => source?.Read(Snapshot) ?? [];
}
