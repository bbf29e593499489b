/*
 * Holds the top box glass proportions and decides which layout elements the glass includes.
 */
namespace Sellaren.Layout.Boards.Pluto6.Editing;

using Sellaren.Layout.Boards.Pluto6.Format;

public static class TopBoxGlass
{
    public const double ShareOfStationHeight = 0.6542056074766355; // 700 / 1070
    public const double Aspect = 2.907142857142857;                // 2035 / 700

    /// <summary>
    /// Reel windows and win plans count only when the station drives the reels; buttons and payout
    /// chutes never count.
    /// </summary>
    public static bool Includes(LayoutElement element, bool stationDrivesReels) => element switch
    {
        ButtonElement or PayoutChuteElement => false,
        ReelWindowElement or WinPlanElement => stationDrivesReels,
        _ => true,
    };
}
