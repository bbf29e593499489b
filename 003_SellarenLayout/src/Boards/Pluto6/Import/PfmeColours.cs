namespace Sellaren.Layout.Boards.Pluto6.Import;

/// <summary>
/// The colours that PFME's triplet <c>Brushes</c> resolve to.
/// </summary>
/// <remarks>
/// Brush names absent here resolve further in PFME and are recorded as
/// unresolved rather than guessed.
/// </remarks>
public static class PfmeColours
{
    /// <summary>
    /// The ordinal comparer makes brush names case-sensitive, unlike "transparent".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Brushes = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        // Cabinet, panel, reel and text colours.
        ["CabinetBackgroundBrush"] = "#FF0A0E1A",
        ["PanelBackgroundBrush"] = "#FF101828",
        ["PanelBorderBrush"] = "#FF2A3A5C",
        ["ReelWindowBrush"] = "#FF05070C",
        ["ReelFrameBrush"] = "#FF16223A",
        ["ReelFrameEdgeBrush"] = "#FF3A5580",
        ["TextPrimaryBrush"] = "#FFE8EEF9",
        ["TextSecondaryBrush"] = "#FF8CA0C4",
        ["AccentBrush"] = "#FF2F6FED",
        ["PnlPositiveBrush"] = "#FF4FC76E",
        ["PnlNegativeBrush"] = "#FFE5564B",

        // The device palette.
        ["CabinetSurfaceBrush"] = "#FF101828",
        ["CabinetSurfaceRaisedBrush"] = "#FF16223A",
        ["CabinetBorderBrush"] = "#FF2A3A5C",
        ["CabinetAccentBrush"] = "#FF5A8DF2",
        ["CabinetAccentSoftBrush"] = "#FF18304F",
        ["CabinetTextBrush"] = "#FFE8EEF9",
        ["CabinetTextMutedBrush"] = "#FF8CA0C4",
        ["SuccessBrush"] = "#FF4FC76E",
        ["WarningBrush"] = "#FFFFB74D",
        ["ErrorBrush"] = "#FFE5564B",

        // Lamp, display and face brushes.
        ["LampOffBrush"] = "#FF1A2436",
        ["LampOnBrush"] = "#FFFFC857",
        ["LampOnTextBrush"] = "#FF0A0E1A",
        ["VfdGlassBrush"] = "#FF030A05",
        ["VfdGlowBrush"] = "#FF70FF8C",
        ["VfdBorderBrush"] = "#FF285C35",
        ["LedGlassBrush"] = "#FF150303",
        ["VideoScreenBrush"] = "#FF05070B",
        ["VideoBezelBrush"] = "#FF20242C",
        ["LedGlowBrush"] = "#FFFF6B58",
        ["FaceTitleBrush"] = "#FFFFD447",
        ["FaceTitleAccentBrush"] = "#FFFF5C5C",
        ["FaceBadgeBrush"] = "#FFFFC857",

        // The station frames: 33% / 66% alpha gold.
        ["StationFrameBrush"] = "#55F0B429",
        ["StationFrameActiveBrush"] = "#AAF0B429",
        ["StationMarkerBrush"] = "#FFF0B429",

        // Win plan, coin and payout tray brushes.
        ["WinPlanPaperBrush"] = "#FFF6F3EC",
        ["WinPlanAwardBrush"] = "#FFF07818",
        ["WinPlanCaptionBrush"] = "#FF1B2438",
        ["WinPlanEdgeBrush"] = "#FF12192B",
        ["CoinFaceBrush"] = "#FFE3B65A",
        ["CoinEdgeBrush"] = "#FFA8792C",
        ["CoinLegendBrush"] = "#FF6B4E17",
        ["PayoutTrayBrush"] = "#FF141C2E",
    };

    /// <summary>
    /// Normalises a colour to the <c>#AARRGGBB</c> form: six-digit hex gains
    /// an opaque alpha, eight-digit hex is kept as it is, <c>transparent</c>
    /// passes through and brush names resolve through <see cref="Brushes"/>.
    /// Anything else is recorded as unresolved and yields <see langword="null"/>.
    /// </summary>
    public static string Normalise(string value, PfmeImportReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // A blank value returns null without being recorded as unresolved.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // "#1A2B3C" becomes "#FF1A2B3C".
        if (value[0] == '#')
        {
            // Digits are checked before length. "#FFF" is hex but has length 4, and a lone "#"
            // passes the digit check; both end up unresolved.
            if (IsHex(value.AsSpan(1)))
            {
                // Only the six- and eight-digit forms are accepted.
                if (value.Length == 7)
                    return "#FF" + value[1..];

                // Eight-digit values are returned as given, so lowercase digits stay lowercase.
                if (value.Length == 9)
                    return value;
            }

            report.UnresolvedColours.Add(value);
            return null;
        }

        // "transparent" keeps its original casing and is not turned into hex.
        if (string.Equals(value, "transparent", StringComparison.OrdinalIgnoreCase))
            return value;

        if (Brushes.TryGetValue(value, out string brush))
            return brush;

        report.UnresolvedColours.Add(value);
        return null;
    }

    private static bool IsHex(ReadOnlySpan<char> digits)
    {
        // Only ASCII hex digits of either case are accepted, so full-width digits fail.
        foreach (char digit in digits)
            if (!char.IsAsciiHexDigit(digit))
                return false;
        return true;
    }
}
