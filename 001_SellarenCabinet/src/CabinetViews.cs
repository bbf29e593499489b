namespace Sellaren.Cabinet;

/// The names of the optional original-machine views, shared between the two places that have to agree on them:
/// the cabinet itself, which decides whether there is anything to show, and the desktop client, which says why
/// a view is not there when there isn't.
public static class CabinetViews
{
    /// <summary>
    /// These string values are what the cabinet and the desktop client match on. Changing one means
    /// changing both sides, though the constant names can be renamed freely.
    /// </summary>
    public const string Club = "club";
    public const string DipSwitches = "dip-switches";
    public const string OperatorSwitches = "operator-switches";
    public const string EngineerDisplay = "engineer-display";
    public const string ProgramVariants = "program-variants";
    public const string SoundRom = "sound-rom";
    public const string WinPlan = "win-plan";
    public const string PercentageSetting = "percentage-setting";
    public const string Autoplay = "autoplay";
    public const string HopperSettings = "hopper-settings";

    /// The machine's own identification and options, as the ROM reports it.
    public const string MachineInfo = "machine-info";

    /// The ROM profile underneath the machine, read-only.
    public const string RomProfileEditor = "rom-profile-editor";

    public const string PlugsAndSwitches = "plugs-and-switches";

    /// Endurance running: a batch of games and restarts, each judged by what the machine holds afterwards.
    public const string SoakTest = "soak-test";

    /// The reel alignment a service engineer runs.
    public const string ReelAlignment = "reel-alignment";

    /// The control panel as keys, grouped by the machine's button matrix.
    public const string ButtonMatrix = "button-matrix";

    /// The lamp matrix the ROM drives.
    public const string LampMatrix = "lamp-matrix";

    /// The machine's own side panel buttons, separate from the matrix.
    public const string SidePanel = "side-panel";

    public const string SaveSounds = "save-sounds";
    public const string HopperTopUp = "hopper-top-up";
    public const string CircuitEditor = "circuit-editor";
}
