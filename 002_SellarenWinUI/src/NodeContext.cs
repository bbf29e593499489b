using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Cabinet;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Sellaren.WinUI.Controls;
using Sellaren.WinUI.Rendering;

namespace Sellaren.WinUI;

/// <summary>
/// One node of the window: the master cabinet, or a station of a one-window club. It holds the
/// node's running host, the document it shows and every piece of per-layout render and editing
/// state, so making another node current swaps all of it together.
/// </summary>
internal sealed class NodeContext
{
    public EmulatorHost Host { get; set; }
    public CabinetEffects CabinetEffects { get; set; }
    public LayoutDocument Document { get; set; }
    public LayoutManifest BaselineManifest { get; set; }
    public LayoutManifest WorkingManifest { get; set; }
    public string? ActiveSkinId { get; set; }
    public string? CurrentFilePath { get; set; }
    public string? OpenedProgramPath { get; set; }
    public bool Dirty { get; set; }

    /// <summary>The master of a linked layout, which shows its stations beside its own readouts.</summary>
    public bool IsMasterBox { get; set; }

    /// <summary>This node's stats panel; a station's is made when the club is laid out.</summary>
    public DiagnosticsPanel? StatsPanel { get; set; }

    public EditHistory<MainWindow.IEditAction> History { get; } = new();
    public ObservableCollection<EditorElement> EditorElements { get; } = new();
    public Dictionary<string, FrameworkElement> ControlById { get; } = new();
    public Dictionary<string, Rectangle> AdornerById { get; } = new();
    public Dictionary<string, (ReelView View, int Index)> ReelViewById { get; } = new();
    public Dictionary<string, List<Action<CabinetFrame>>> UpdatersById { get; } = new();
    public List<Action<CabinetFrame>>? PendingUpdaters { get; set; }
    public ReelView? PendingReelView { get; set; }
    public ReelView? DraggingReel { get; set; }
    public double LastReelDragY { get; set; }
    public LinePreview LinePreview { get; } = new();

    // Reel motion between frames.
    public ReelMotionSmoother ReelSmoother { get; } = new();
    public ReelInertia ReelInertia { get; } = new();
    public ReelRestDetent ReelRestDetent { get; } = new();
    public CabinetFrame? LastSmootherSample { get; set; }
    public CabinetFrame? CurrSnapshot { get; set; }
    public double[] RenderPositions { get; private set; } = [];
    public double[] RenderVelocities { get; private set; } = [];
    public long LastRenderWallUs { get; set; }
    public bool HasLastRenderWallUs { get; set; }

    // The win plan and the glass over the cabinet.
    public WinPlanPanel? WinPlanPanel { get; set; }
    public WinPlanArrangement WinPlanArrangement { get; set; }
    public byte LastDipForWinPlan { get; set; }
    public IReadOnlyList<LampBinding> WinPlanRowLamps { get; set; } = [];
    public IReadOnlyList<LampBinding> WinPlanValueLamps { get; set; } = [];
    public UIElement? GlassOverlay { get; set; }
    public LinearGradientBrush? GlassGlossBrush { get; set; }
    public int GlassGen { get; set; }

    /// <summary>
    /// Sizes the per-reel render state to the machine's reel count; a machine with another count
    /// starts every reel from rest.
    /// </summary>
    public void EnsureReelCount(int reels)
    {
        if (RenderPositions.Length == reels) return;
        RenderPositions = new double[reels];
        RenderVelocities = new double[reels];
        HasLastRenderWallUs = false;
        LastSmootherSample = null;
    }
}
