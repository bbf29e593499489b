using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Sound;
using Sellaren.Layout.Arcade;
using Sellaren.WinUI.PacDrive;
using Sellaren.WinUI.Rendering;

namespace Sellaren.WinUI;

/// <summary>How much of the lamp bloom, display glow and reel settle the cabinet draws.</summary>
public enum VisualEffectsQuality
{
    Off,
    Reduced,
    Full,
}

/// <summary>What lights the reel windows: the game's own reel lamps, or always lit or always dark.</summary>
public enum ReelLampsMode
{
    FollowGame,
    AlwaysLit,
    AlwaysOff,
}

/// <summary>
/// The program's preferences, kept as settings.json in the data folder (camelCase names, enums as
/// camelCase words). A missing value takes the default written here; a value nothing reads any
/// more is dropped at the next save.
/// </summary>
public sealed class EditorSettings
{
    /// <summary>The file's shape, shared with whatever else reads or merges settings.json.</summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    // Main window and panels.
    public int WindowX { get; set; } = -1;
    public int WindowY { get; set; } = -1;
    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }
    public bool AlwaysOnTop { get; set; }
    public bool ShowToolbar { get; set; } = true;
    public bool ShowStatsPanel { get; set; }
    public int StatsPanelWidth { get; set; }
    public int LeftDockWidth { get; set; }
    public int RightDockWidth { get; set; }
    public bool ShowEngineerDisplay { get; set; }
    public double EngineerDisplayX { get; set; } = 0.5;
    public double EngineerDisplayY { get; set; } = 0.06;
    public int DesktopMachineX { get; set; } = -1;
    public int DesktopMachineY { get; set; } = -1;
    public int DesktopMachineWidth { get; set; }
    public int DesktopMachineHeight { get; set; }
    public Dictionary<string, SavedWindowSize>? SecondaryWindowSizes { get; set; }

    // Files, library and updates.
    public List<string> RecentFiles { get; set; } = new();
    public bool OpenDialogFolderShortcuts { get; set; } = true;
    public bool AutoFitCanvasOnSave { get; set; } = true;
    public bool KeepAspectRatio { get; set; } = true;
    public bool SnapToGrid { get; set; }
    public bool SnapToGuides { get; set; } = true;
    public bool MaskLitOnGrab { get; set; } = true;
    public int LitMaskThreshold { get; set; } = 40;
    public int LitMaskFeather { get; set; } = 4;
    public bool LibraryShowArchive { get; set; }
    public bool CheckForUpdatesAutomatically { get; set; } = true;
    public DateTimeOffset? LastUpdateCheckUtc { get; set; }
    public bool UsePublishedCorrections { get; set; } = true;
    public List<string>? HealKeepPromptShownLayoutIds { get; set; }
    public bool OpenRamDumpAfterExport { get; set; } = true;
    public bool ShowDeveloperTools { get; set; }
    public bool ShowDeveloperToolsConfigured { get; set; }

    /// <summary>The cabinet style last viewed for each layout id, where it is not the layout's default.</summary>
    public Dictionary<string, string> ActiveSkins { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    // Sound.
    public bool DefaultSoundOn { get; set; } = true;
    public bool UseGameVolume { get; set; } = true;
    public int MasterVolume { get; set; } = 100;
    public bool MachineSounds { get; set; } = true;
    public int MachineSoundVolume { get; set; } = 80;
    public bool MachineSoundCoinIn { get; set; } = true;
    public bool MachineSoundCoinRejected { get; set; } = true;
    public bool MachineSoundHopperMotor { get; set; } = true;
    public bool MachineSoundCoinPayout { get; set; } = true;
    public bool MachineSoundPayoutSlide { get; set; } = true;
    public bool MachineSoundReelSpin { get; set; } = true;
    public bool MachineSoundMeter { get; set; } = true;

    // Look.
    public VisualEffectsQuality VisualEffectsQuality { get; set; } = VisualEffectsQuality.Full;
    public string ArtworkDetail { get; set; } = ArtworkDecodePlan.DefaultDetail;
    public string FrameRate { get; set; } = FrameRateChoice.Name(FrameRateMode.Automatic);
    public int FrameRateLimitDivider { get; set; } = 2;
    public bool LampBloom { get; set; } = true;
    public int BloomIntensity { get; set; } = 60;
    public bool SegmentGlow { get; set; } = true;
    public int SegmentGlowIntensity { get; set; } = 60;
    public bool GlassReflection { get; set; } = true;
    public int GlassIntensity { get; set; } = 50;
    public bool ReelSettleBounce { get; set; } = true;
    public int ReelSettleBounceAmount { get; set; } = 30;
    public int ReelStopFirmness { get; set; } = 85;
    public ReelLampsMode ReelLamps { get; set; } = ReelLampsMode.FollowGame;
    public bool StationOutlines { get; set; } = true;
    public bool StationMarker { get; set; } = true;

    // The machine.
    public bool ReloadSetRamOnClear { get; set; } = true;
    public bool SaveGameStateOnFinish { get; set; }
    public bool EmulateHopperLevels { get; set; } = true;
    public string EngineChoice { get; set; } = "recompiler";
    public bool EngineChoiceConfigured { get; set; }
    public bool LogActivity { get; set; }
    public LoggingSettings Logging { get; set; } = new();
    public PacDriveSettings PacDrive { get; set; } = new();

    // Autoplay (George).
    public string GeorgePlayStyle { get; set; } = "BestStrategy";
    public bool StopGeorgeAtDrift { get; set; }
    public int GeorgeDriftStopPounds { get; set; } = 20;
    public bool StopGeorgeAfterSpins { get; set; }
    public int GeorgeStopSpins { get; set; } = 10000;
    public bool StopAutoplayAfterGames { get; set; }
    public int AutoplayGameLimit { get; set; } = 100;
    public bool GeorgeCollectAtZeroCredit { get; set; }
    public bool GeorgeYieldToPeerFeature { get; set; } = true;
    public bool GeorgeKeepsHopperFilled { get; set; } = true;
    public bool CollectBankOnlyAtZeroCredit { get; set; }
    public bool NudgeTrickMethod { get; set; }
    public bool PauseAutoplayDuringTopFeature { get; set; }
    public List<int>? AutoplayOffStations { get; set; }

    // The arcade grid.
    public int ArcadeColumns { get; set; }
    public int ArcadeRows { get; set; }
    public string? ArcadeAnchor { get; set; }
    public bool ArcadeStartGeorge { get; set; }
    public bool ArcadeSound { get; set; }
    public bool ArcadeIncludeStats { get; set; }
    public bool ArcadeTransparent { get; set; }
    public bool ArcadeDxOnly { get; set; }
    public bool ArcadeCloseLauncher { get; set; }
    public List<string> ArcadeMachines { get; set; } = new();
    public List<ArcadeLibrary> ArcadeLibraries { get; set; } = new();

    /// <summary>The machine sounds switched on, as the sound director takes them.</summary>
    [JsonIgnore]
    public MachineSoundKinds MachineSoundKinds =>
        (MachineSoundCoinIn ? MachineSoundKinds.CoinIn : 0)
        | (MachineSoundCoinRejected ? MachineSoundKinds.CoinRejected : 0)
        | (MachineSoundHopperMotor ? MachineSoundKinds.HopperMotor : 0)
        | (MachineSoundCoinPayout ? MachineSoundKinds.HopperCoin : 0)
        | (MachineSoundPayoutSlide ? MachineSoundKinds.PayoutHopper : 0)
        | (MachineSoundReelSpin ? MachineSoundKinds.ReelSpin : 0)
        | (MachineSoundMeter ? MachineSoundKinds.Meter : 0);

    /// <summary>The stations (boards, counted from 0) George leaves alone.</summary>
    public IReadOnlyList<int> StationsWithAutoplayOff() => AutoplayOffStations ?? [];

    /// <summary>The cabinet style remembered for a layout; null means the layout's default.</summary>
    public string? ActiveSkinFor(string layoutId) =>
        ActiveSkins.TryGetValue(layoutId, out string? skin) ? skin : null;

    /// <summary>Remembers the cabinet style for a layout; null forgets it, so the layout's default applies.</summary>
    public void RememberActiveSkin(string layoutId, string? skinId)
    {
        if (skinId is null) ActiveSkins.Remove(layoutId);
        else ActiveSkins[layoutId] = skinId;
    }
}

/// <summary>The PacDrive LED board: on or off, and which lamp drives each of its sixteen outputs.</summary>
public sealed class PacDriveSettings
{
    public bool Enabled { get; set; }
    public List<PacDriveLampId> Slots { get; set; } = PacDriveOutput.DefaultSlots().ToList();

    /// <summary>
    /// Exactly sixteen slots: an empty list is the out-of-box assignment, a short one is padded with
    /// None and a long one cut.
    /// </summary>
    public PacDriveLampId[] NormalisedSlots()
    {
        if (Slots is not { Count: > 0 }) return PacDriveOutput.DefaultSlots();
        PacDriveLampId[] slots = new PacDriveLampId[PacDriveOutput.OutputCount];
        for (int i = 0; i < slots.Length && i < Slots.Count; i++) slots[i] = Slots[i];
        return slots;
    }
}
