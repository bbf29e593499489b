using Sellaren.Core.Boards.Electrocoin;

namespace Sellaren.Cabinet.Boards.Electrocoin;

/// <summary>
/// Reads the board's diagnostics off a platform frame — club money, the box link, hopper levels,
/// coins-to-cashbox divert, the running/longest losing-streak counters, the cash and token meters and
/// the money settings. This is the seam a neutral screen queries rather than downcasting the frame
/// to one family.
/// </summary>
public sealed class ElectrocoinReadouts : IBoardReadouts
{
    /// <summary>Reads the panel, or <see cref="DiagnosticsReadings.None"/> when this frame carries no board telemetry.</summary>
    public DiagnosticsReadings Read(CabinetFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ElectrocoinFrame? board = frame.Electrocoin();
        // A frame from another family gets the empty panel, never one filled in part.
        if (board is null)
            return DiagnosticsReadings.None;

        // Values are copied as the board reports them: pence fields stay in pence and the
        // ten-pence fields stay in tens. SettingsKey is the DIP byte, and lifetime keeping is
        // always the board's own seeds.
        return new DiagnosticsReadings
        {
            ClubCreditPence = board.ClubCreditPence,
            ClubWinPence = board.ClubWinPence,
            ClubBankPence = board.ClubBankPence,
            BoxLinkExpected = board.BoxLinkExpected,
            BoxLinkFault = board.BoxLinkFault,
            HopperIsTube = board.HopperIsTube,
            HopperLevelPence = board.HopperLevelPence,
            TokenHopperLevelPence = board.TokenHopperLevelPence,
            CoinDivertToCashbox = board.CoinDivertToCashbox,
            CashboxPence = board.CashboxPence,
            LongestLosingStreak = board.LongestLosingStreak,
            CurrentLosingStreak = board.CurrentLosingStreak,
            CashMeter = board.CashMeter,
            CashOut = board.CashOut,
            TokensIn = board.TokensIn,
            TokensOut = board.TokensOut,
            Refills = board.Refills,
            SettingsKey = board.DipSwitches,
            TargetPercent = board.TargetPercent,
            LiveWageredSeedPence = board.LiveWageredSeedPence,
            LiveWinningsSeedPence = board.LiveWinningsSeedPence,
            LifetimeKeeping = LifetimeKeeping.BoardSeeds,
            StakePence = board.StakePence,
            PricePence = board.PricePence,
            WageredTenP = board.WageredTenP,
            WinningsTenP = board.WinningsTenP,
        };
    }
}
