/*
 * Holds the state behind the diagnostics panel and the small element builders used to lay out its
 * board-meter grids. The audit-meter fields count 10p units and pair each session baseline with
 * the last lifetime reading, while the live fields count pence. Each side keeps its own drift
 * watermarks. The tracking methods reset, capture and restore all of these fields together.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sellaren.Cabinet;
using Sellaren.Core;
using Sellaren.Core.Money;

namespace Sellaren.WinUI.Controls
{
    public sealed partial class DiagnosticsPanel : UserControl
    {
        // Readout width limits and auto-zoom ceiling.
        private const double MaxAutoZoom = 1.6;
        /// <summary>
        /// SetUserWidth and splitter drags clamp widths into 228–640. Auto-zoom caps the scale at
        /// 1.6: content 200 wide with a viewport/content height ratio of 2.0 yields 320.
        /// </summary>
        private const double MinUserWidth = 228.0;
        private const double MaxUserWidth = 640.0;

        private bool _hasOxoCredit;
        private bool _hasOxoWin;
        private bool _hasOxoBank;
        private MoneyCurrency _currency;
        private int _longestLosingStreakEver;
        private bool? _lastHopperIsTube;
        private bool? _lastCoinDivertToCashbox;

        // Audit meters (10p units): session baselines and last lifetime readings.
        private int? _cashInBaseline;
        /// <summary>
        /// Session meter figures are lifetime readings minus these baselines. OnClearSessionClick
        /// copies the last lifetime values in, so every delta then reads zero.
        /// </summary>
        private int? _cashOutBaseline;
        private int? _tokensInBaseline;
        private int? _tokensOutBaseline;
        private int? _refillsBaseline;
        private bool _meterBaselinesSet;
        private bool _metersPainted;
        private int? _lastCashInLife;
        private int? _lastCashOutLife;
        private int? _lastTokensInLife;
        private int? _lastTokensOutLife;
        private int? _lastRefillsLife;
        /// <summary>
        /// A value of -1 forces the next paint. InvalidateRepaintCaches and ResetTracking set it
        /// back to -1.
        /// </summary>
        private int _lastDip = -1;
        private readonly DriftWatermarks _meterDrift = new DriftWatermarks();

        // Live wagered/winnings accumulators (pence).
        private bool _liveSeeded;
        private long _wageredSeedPence;
        private long _winningsSeedPence;
        private LifetimeRecord? _savedLifetime;
        private LifetimeRecord? _paintedLifetime;
        private long _wageredSessBasePence;
        private long _winningsSessBasePence;
        private ExpectedReturn _expectedSessBase;
        private ExpectedReturn? _lastLaunchExpected;
        private bool _livePainted;
        private bool _liveBlankPainted;
        /// <summary>
        /// A negative value means no reading yet. OnClearLiveSessionClick takes 0 as the session
        /// base in that case.
        /// </summary>
        private long _lastWageredPence = -1L;
        private long _lastWinningsPence = -1L;
        private int _liveDip = -1;
        private readonly DriftWatermarks _liveDrift = new DriftWatermarks();

        /// <summary>
        /// The row and column are set before the element is added. Row 0 holds the headings and
        /// rows i+1 hold the meters.
        /// </summary>
        internal static void Place(Grid grid, FrameworkElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }

        internal static TextBlock CaptionBlock(string text, HorizontalAlignment alignment)
        {
            return new TextBlock
            {
                Text = text,
                HorizontalAlignment = alignment,
                Style = AppStyle("CaptionStyle"),
            };
        }

        /// <summary>
        /// These cells start empty. PaintBoardParts fills their text through SetIfChanged.
        /// </summary>
        internal static TextBlock MonoBlock()
        {
            return new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
            };
        }
    }
}
