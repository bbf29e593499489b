namespace Sellaren.Layout;

/// <summary>
/// Works out a manifest's <see cref="LayoutManifest.RequiredFeatures"/> from what it holds, so a
/// written layout declares exactly the features a reader needs (see <see cref="LayoutSchema.SupportedFeatures"/>).
/// </summary>
public static partial class LayoutFeatures
{
    /// <summary>The features read off a manifest's content, each with the test that calls for it.</summary>
    private static readonly (string Feature, Func<LayoutManifest, bool> Uses)[] Derived =
    [
        ("multiNode", m => m.Nodes.Count > 0),
        ("skins", m => m.Skins.Count > 0),
        ("romVariants", m => m.RomVariants.Count > 0),
        ("cabinetDevices", m => m.Devices.Count > 0),
        ("payoutChute", m => Any<PayoutChuteElement>(m, _ => true)),
        ("latchedButton", m => Any<ButtonElement>(m, b => b.Toggle)),
        ("invertedControls", m => Any<ButtonElement>(m, b => b.Inverted)),
        ("switchesOnAtPowerOn", m => Any<ButtonElement>(m, b => b.ClosedAtPowerOn)),
        ("positionLabelReel", m => Any<ReelElement>(m, r => r.ShowPositionLabels)),
        ("horizontalReels", m => Any<ReelElement>(m, r => r.Orientation != ReelOrientation.Vertical)),
        ("discReels", m => Any<ReelElement>(m, r => r.Style == ReelStyle.Disc)),
        ("reelRowLampGrids", m => Any<ReelElement>(m, r => r.RowLights?.Any(l => l.Grid is not null) == true)),
        ("flatLamps", m => Any<LampElement>(m, l => l.Filled)),
        ("pictureBlendedLamps", m => Any<LampElement>(m, l => l.Blend is { Count: > 0 })),
        ("alphaDisplay", m => Any<AlphaDisplayElement>(m, _ => true)),
        ("lampSegmentDisplay", m => Any<LampSegmentDisplayElement>(m, _ => true)),
        ("videoScreen", m => Any<VideoScreenElement>(m, _ => true)),
        ("moneyReadout", m => Any<MoneyReadoutElement>(m, _ => true)),
        ("prizeCard", m => Any<PrizeCardElement>(m, _ => true)),
        ("meter", m => Any<MeterElement>(m, _ => true)),
        ("dotMatrixDisplay", m => Any<DotMatrixDisplayElement>(m, _ => true)),
        ("dotAlphaDisplay", m => Any<DotAlphaDisplayElement>(m, _ => true)),
        ("dotGridDisplay", m => Any<DotGridDisplayElement>(m, _ => true)),
    ];

    /// <summary>
    /// The features <paramref name="manifest"/> needs: each one its content calls for, in the order
    /// above, after the declared ones its content cannot show (such as <c>embeddedContent</c>), which are kept.
    /// </summary>
    public static IReadOnlyList<string> Required(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var derived = Derived.Select(d => d.Feature).ToHashSet(StringComparer.Ordinal);
        var kept = manifest.RequiredFeatures.Where(f => !derived.Contains(f));
        return [.. kept.Concat(Derived.Where(d => d.Uses(manifest)).Select(d => d.Feature)).Distinct(StringComparer.Ordinal)];
    }

    /// <summary>Whether the base layout or any skin holds an element of that kind passing the test.</summary>
    private static bool Any<T>(LayoutManifest manifest, Func<T, bool> test) where T : LayoutElement =>
        manifest.Elements.Concat(manifest.Skins.SelectMany(s => s.Elements ?? [])).OfType<T>().Any(test);
}
