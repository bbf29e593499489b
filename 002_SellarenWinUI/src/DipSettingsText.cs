/*
 * Turns resolved DIP settings into display text: a percentage value, a one-line stake, prize and
 * RTP summary, and a price-of-play string filled from a caller's format. When a display offset
 * exists, DisplayPercent is shown first, followed by the actual Percent labelled "links" or "set".
 */
using Sellaren.Core.Boards.Electrocoin;

namespace Sellaren.WinUI;

internal static class DipSettingsText
{
    public static string PercentageValue(ResolvedDipSettings settings)
    {
        string actualLabel = settings.PercentageSource == DipPercentageSource.Linked ? "links" : "set";
        // With no offset, Percent is shown as it is, and only a linked source adds "(links)".
        if (!settings.HasPercentDisplayOffset)
        {
            return settings.PercentageSource == DipPercentageSource.Linked
                ? $"{settings.Percent}% (links)"
                : $"{settings.Percent}%";
        }

        return $"{settings.DisplayPercent}% ({actualLabel} {settings.Percent}%)";
    }

    public static string SummaryLine(ResolvedDipSettings settings)
    {
        string percent = $"RTP {settings.DisplayPercent}%";
        if (settings.HasPercentDisplayOffset)
        {
            string actualLabel = settings.PercentageSource == DipPercentageSource.Linked ? "links" : "set";
            percent += $" ({actualLabel} {settings.Percent}%)";
        }
        else if (settings.PercentageSource == DipPercentageSource.Linked)
        {
            percent += " (links)";
        }

        string? prize = settings.HeadlinePrizeLabel;
        return prize is null
            ? $"Stake {settings.StakeLabel}, {percent}"
            : $"Stake {settings.StakeLabel}, Prize {prize}, {percent}";
    }

    public static string PriceOfPlay(string format, ResolvedDipSettings settings)
    {
        // Placeholders are replaced as literal text, so other braces in format are left unchanged
        // and a placeholder that is absent is simply skipped.
        return format
            .Replace("{0}", settings.StakeLabel)
            .Replace("{1}", settings.DisplayPercent.ToString());
    }
}
