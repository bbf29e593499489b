using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Layout.Boards.Pluto6.Format;

namespace Sellaren.Layout;

/// <summary>The features a PluTo 6 manifest needs (see <see cref="Boards.Pluto6.Format.LayoutSchema.SupportedFeatures"/>).</summary>
public static partial class LayoutFeatures
{
    /// <summary>The features read off a PluTo 6 manifest's content, each with the test that calls for it.</summary>
    private static readonly (string Feature, Func<Boards.Pluto6.Format.LayoutManifest, bool> Uses)[] FormatDerived =
    [
        ("imageBackedControls", m => Any<Boards.Pluto6.Format.ButtonElement>(m, b => b.Image is not null || b.LitImage is not null)),
        ("moneyButtons", m => Any<Boards.Pluto6.Format.ButtonElement>(m, b => b.CoinPence is not null || b.NotePence is not null || b.CoinChannel is not null)),
        ("payoutChute", m => Any<Boards.Pluto6.Format.PayoutChuteElement>(m, _ => true)),
        ("winPlan", m => Any<WinPlanElement>(m, _ => true)),
        ("multiBoardCabinet", m => m.Elements.Any(e => e.Board != 0) || m.Roms.Any(r => r.Board != 0)),
        ("videoDisplay", m => Any<VideoDisplayElement>(m, _ => true)),
        ("plugFitment", m => m.Roms.Any(r => r.Fitment is not null)),
        ("glassOverlay", m => Any<Boards.Pluto6.Format.GlassOverlayElement>(m, _ => true)),
        ("moneyReadout", m => Any<Boards.Pluto6.Format.MoneyReadoutElement>(m, _ => true)),
        ("muxLedDisplay", m => Any<MuxLedDisplayElement>(m, _ => true)),
        ("blendedLamps", m => Any<Boards.Pluto6.Format.LampElement>(m, l => l.Blend is { Count: > 0 })),
        ("pictureBlendedLamps", m => Any<Boards.Pluto6.Format.LampElement>(m, l => l.Lines is { Count: > 0 })),
        ("horizontalReels", m => Any<ReelWindowElement>(m, r => r.Orientation != ReelOrientation.Vertical)),
        ("discReels", m => Any<ReelWindowElement>(m, r => r.Style == ReelStyle.Disc)),
        ("reelBandPictures", m => Any<ReelWindowElement>(m, r => r.BandImage is not null)),
        ("reelBandStart", m => Any<ReelWindowElement>(m, r => r.BandStart != 0)),
        ("reelRowLampGrids", m => Any<ReelWindowElement>(m, r => r.RowLamps?.Any(l => l.Grid is not null) == true)),
    ];

    /// <summary>
    /// The features a PluTo 6 manifest needs: each its content calls for, after the declared ones its
    /// content cannot show, which are kept.
    /// </summary>
    public static IReadOnlyList<string> Required(Boards.Pluto6.Format.LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var derived = FormatDerived.Select(d => d.Feature).ToHashSet(StringComparer.Ordinal);
        var kept = manifest.RequiredFeatures.Where(f => !derived.Contains(f));
        return [.. kept.Concat(FormatDerived.Where(d => d.Uses(manifest)).Select(d => d.Feature)).Distinct(StringComparer.Ordinal)];
    }

    /// <summary>
    /// The manifest with the features it needs once <paramref name="programs"/> travel with it: its own,
    /// and those the records' lamp addresses, hand-entered strips, output lines and plug sets call for.
    /// </summary>
    public static Boards.Pluto6.Format.LayoutManifest WithProgramRecords(Boards.Pluto6.Format.LayoutManifest manifest, IEnumerable<ProgramRecord> programs)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(programs);
        var records = programs.ToList();
        string?[] carried =
        [
            records.Any(r => r.Lamps is { Count: > 0 }) ? "lampMatrixAddresses" : null,
            records.Any(r => r.Strips is not null) ? "handEnteredReelStrips" : null,
            records.Any(r => r.Leds is not null) ? "outputLineAddresses" : null,
            records.Any(r => r.Plugs is not null) ? "gameConfiguration" : null,
        ];
        return manifest with { RequiredFeatures = [.. Required(manifest).Concat(carried.OfType<string>()).Distinct(StringComparer.Ordinal)] };
    }

    private static bool Any<T>(Boards.Pluto6.Format.LayoutManifest manifest, Func<T, bool> test)
        where T : Boards.Pluto6.Format.LayoutElement =>
        manifest.Elements.OfType<T>().Any(test);
}
