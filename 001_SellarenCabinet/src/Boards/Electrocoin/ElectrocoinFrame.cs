using System.Collections.Generic;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Layout;

namespace Sellaren.Cabinet.Boards.Electrocoin;

/// <summary>
/// One acquisition snapshot from the base-board emulator — the host's immutable
/// view of the cabinet. The presentation loop only reads this cached copy.
/// </summary>
public sealed record ElectrocoinFrame(
    byte[] Columns,
    byte[] Strobes,
    byte[] Lamps,
    int[] ReelPositions,
    long EmulatedUs,
    bool[] HoldLamps,
    bool[] ReelsLocked,
    bool NudgeOffered,
    bool HoldOffered,
    byte SpinTrigger,
    int? CashMeter,
    int Bank,
    int? CashOut,
    int? TokensIn,
    int? TokensOut,
    int? Refills,
    ReelSymbol[] WinLineSymbols,
    int WinLineIndex,
    int WinLineNoWin,
    byte DipSwitches,
    long CoinsValidated,
    long CoinsToHopper,
    long CoinsToCashbox,
    long CoinsReturned,
    long HopperCoinsPaid,
    bool HopperMotorOn,
    long TokenHopperCoinsPaid,
    bool TokenHopperMotorOn,
    long Refreshes,
    bool IsStable,
    int GamesPlayed,
    long StakePence,
    int TargetPercent,
    long HopperLevelPence,
    long CashboxPence,
    long? TokenHopperLevelPence,
    bool CoinDivertToCashbox,
    long WageredTenP,
    long WinningsTenP,
    bool ReelsHeld,
    bool HoldLampFlashOn,
    CompensatorReadout Compensator,
    int PricePence)
{
    public int CurrentLosingStreak { get; init; }

    /// <summary>
    /// Defaults to an empty array, so the channel 81 fallback never yields null when this is left
    /// unset.
    /// </summary>
    public byte[] AlphaDigits { get; init; } = System.Array.Empty<byte>();

    public IReadOnlyDictionary<int, byte[]>? DisplayChannels { get; init; }

    public int? AlphaDuty { get; init; }

    public string? AlphaText { get; init; }

    public int? CreditPence { get; init; }

    public int? BankPence { get; init; }

    public IReadOnlyDictionary<string, double>? NamedLamps { get; init; }

    public object? BoardState { get; init; }

    /// <summary>
    /// Drawn/lit level of a captured lamp port-bit: 2 when lit in the full lamp
    /// image, 1 when lit only in the sampled lamp image, otherwise 0.
    /// </summary>
    public int LampLevel(int port, byte mask)
    {
        // When no full lamp image was captured the sampled image stands in, so any lit bit reports
        // 2 and level 1 cannot occur.
        if (ElectrocoinLampWatch.IsLampLit(LampsFull ?? Lamps, port, mask)) return 2;
        if (ElectrocoinLampWatch.IsLampLit(Lamps, port, mask)) return 1;
        return 0;
    }

    /// <summary>Layout-binding variant of <see cref="LampLevel(int,byte)"/>.</summary>
    public int LampLevel(LampBinding binding)
    {
        System.ArgumentNullException.ThrowIfNull(binding);
        if (binding.Name is not null)
        {
            // A named binding never falls back to its port and mask: an empty name, no named-lamp
            // map or an unknown name all read as unlit.
            if (binding.Name.Length != 0 && NamedLamps is not null && NamedLamps.TryGetValue(binding.Name, out double value))
                return value >= 1 ? 2 : value > 0 ? 1 : 0;
            return 0;
        }
        return LampLevel(binding.Port, binding.Mask);
    }

    /// <summary>Finite 0..1 brightness for a layout lamp binding.</summary>
    public double LampBrightness(LampBinding binding)
    {
        System.ArgumentNullException.ThrowIfNull(binding);
        if (binding.Name is not null)
        {
            // Named values outside 0..1 are pinned to the ends, so 1.7 draws as 1 and -0.2 as 0.
            if (binding.Name.Length != 0 && NamedLamps is not null && NamedLamps.TryGetValue(binding.Name, out double value))
                return System.Math.Clamp(value, 0, 1);
            return 0;
        }
        // Port lamps give only three steps of brightness: 0, 0.5 or 1.
        return LampLevel(binding.Port, binding.Mask) / 2d;
    }

    /// <summary>
    /// Segment bytes of one display channel. When display channels are captured,
    /// unknown ids expose zero segments; otherwise 81 maps to the alpha digits,
    /// 15 to the strobes and everything else to the columns.
    /// </summary>
    public byte[] SegmentsFor(int channel)
    {
        // A captured channel map takes precedence over the fallback ids below, even for 81 and 15,
        // and an empty map blanks every channel.
        if (DisplayChannels is { } channels)
        {
            // The stored array itself is returned, not a copy.
            return channels.TryGetValue(channel, out byte[]? bytes)
                ? bytes : System.Array.Empty<byte>();
        }
        if (channel == 81) return AlphaDigits;
        if (channel == 15) return Strobes;
        return Columns;
    }

    /// <summary>Lifetime coins paid by the hopper on the cash tube.</summary>
    public long CashTubeCoinsPaid { get; init; }

    /// <summary>Lifetime coins paid by the hopper on the token tube.</summary>
    public long TokenTubeCoinsPaid { get; init; }

    /// <summary>Lifetime coins paid on the third tube.</summary>
    public long ThirdTubeCoinsPaid { get; init; }

    /// <summary>Lifetime mechanical playing-meter pulses.</summary>
    public long MechanicalMeterPulses { get; init; }

    /// <summary>Lifetime £1 coins dispensed.</summary>
    public long PoundCoinsDispensed { get; init; }

    /// <summary>Lifetime tokens dispensed.</summary>
    public long TokenCoinsDispensed { get; init; }

    /// <summary>Whether the hopper payout is shown as tube meters.</summary>
    public bool HopperIsTube { get; init; }

    /// <summary>Longest losing streak over the live ledger.</summary>
    public int LongestLosingStreak { get; init; }

    public long LiveWageredSeedPence { get; init; }

    public long LiveWinningsSeedPence { get; init; }

    public int? ClubCreditPence { get; init; }

    public int? PacePercent { get; init; }

    public string? StarburstDecodedText { get; init; }
    public byte[]? StarburstSegments { get; init; }

    public int? ClubWinPence { get; init; }

    public int? ClubBankPence { get; init; }

    public int? WinBankDecimalDigit { get; init; }

    public int? FlatTopActiveCostRow { get; init; }

    /// <summary>
    /// Null makes LampLevel test the sampled lamps twice.
    /// </summary>
    public byte[]? LampsFull { get; init; }

    public byte[]? LampsPwmPhase { get; init; }

    public bool? BoxLinkExpected { get; init; }

    public bool? BoxLinkFault { get; init; }

    public bool StationFeatureActive { get; init; }

    public bool FeatureRoundelGlow { get; init; }

    public int TurntablePosition { get; init; }

    public int TurntableTarget { get; init; }

    public double TurntableMoveProgress { get; init; }

    public string? EngineerText { get; init; }

    /// <summary>
    /// Live drift-life (pence) derived from the wagered and winnings seeds and the
    /// board's tenth-penny registers at this frame's stake, price and target percent.
    /// </summary>
    public long LiveDriftLifePence =>
        AuditMeterMath.LiveDriftLifePence(
            LiveWageredSeedPence, StakePence, PricePence, WageredTenP,
            LiveWinningsSeedPence, WinningsTenP, TargetPercent);
}
