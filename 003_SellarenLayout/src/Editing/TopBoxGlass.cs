namespace Sellaren.Layout.Editing;

/// <summary>The glass a Top Box artwork is cut to fit, measured from the elements that belong under it.
/// Screen-free so the geometry is tested without a window.</summary>
public static class TopBoxGlass
{
    /// <summary>The glass's height as a share of the Station's.</summary>
    public const double ShareOfStationHeight = 0.6542056074766355;

    /// <summary>The glass's width over its height.</summary>
    public const double Aspect = 2.907142857142857;

    /// <summary>Whether an element is under the glass: a button or the payout chute is not; the reels,
    /// the prize cards and the win plan are only when the Station is the one spinning the reels; anything
    /// else is.</summary>
    public static bool Includes(LayoutElement element, bool stationDrivesReels)
    {
        ArgumentNullException.ThrowIfNull(element);
        // && binds tighter than ||, so stationDrivesReels admits only the reels, prize cards and
        // win plan. Buttons and the payout chute stay out either way.
        return element is not (ButtonElement or PayoutChuteElement)
            && (element is not (ReelElement or PrizeCardElement)
                && element is not StatsPanelElement { Kind: StatsPanelKind.WinPlan }
                || stationDrivesReels);
    }

    /// <summary>The aspect of the bounds, or none when nothing belongs to the glass.</summary>
    public static double? AspectOf(IEnumerable<LayoutElement> elements, bool stationDrivesReels)
    {
        ArgumentNullException.ThrowIfNull(elements);
        List<LayoutElement> inside = elements.Where(element => Includes(element, stationDrivesReels)).ToList();
        if (inside.Count == 0) return null;
        // The bounds span the extremes of every included element. For example, elements across x 0
        // to 100 and 200 to 300 give width 300, gap included.
        double width = inside.Max(element => element.X + element.Width) - inside.Min(element => element.X);
        double height = inside.Max(element => element.Y + element.Height) - inside.Min(element => element.Y);
        // A zero height gives no aspect rather than an infinity.
        return height > 0 ? width / height : null;
    }
}
