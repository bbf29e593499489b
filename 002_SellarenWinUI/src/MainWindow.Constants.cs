using System.Diagnostics;
using System.Globalization;
using Microsoft.UI.Xaml.Media;

namespace Sellaren.WinUI;

public sealed partial class MainWindow
{
    // ---- sizes of the window's chrome

    /// <summary>The width a toolbar zoom button is charged before it has been measured.</summary>
    private const double FallbackZoomWidth = 88;

    /// <summary>The width a toolbar separator is charged before it has been measured.</summary>
    private const double FallbackSeparatorWidth = 12;

    /// <summary>The smallest the stats panel is resized to in play mode.</summary>
    private const double PlayPanelMinSize = 120;

    /// <summary>The price sticker's stake and play label sizes.</summary>
    private const double StickerCostFontSize = 20;
    private const double StickerPlayFontSize = 11;

    /// <summary>The opacity of a lamp's lit picture at its dim level.</summary>
    private const double DimGlowOpacity = 0.45;

    /// <summary>The engineer display's characters a line, and the NVRAM bytes a dump row shows.</summary>
    private const int EngineerDisplayWidth = 16;

    /// <summary>Frames without engineer text before the display is hidden.</summary>
    private const int EngineerMissingFramesToHide = 30;

    /// <summary>How often the run readouts are refreshed.</summary>
    private const long ReadoutIntervalMs = 250;

    /// <summary>The Machines menu's plugs-and-switches entry, where the board names it nothing else.</summary>
    private const string PlugsAndSwitchesCaption = "Plugs and switches...";

    /// <summary>The bundle entry a sound ROM is stored under when its own name will not do.</summary>
    private const string DefaultSoundRomName = "sound.bin";

    // ---- the stutter probe

    /// <summary>The average's weight for each new frame; also the least reel move that counts as motion.</summary>
    private const double ProbeFrameEmaAlpha = 0.05;

    /// <summary>A frame longer than this is a pause, not a stutter.</summary>
    private const long ProbeResumeGapUs = 500_000;

    /// <summary>A frame over both this multiple of the average and the average plus the floor is an overrun.</summary>
    private const double ProbeFrameOverrunRatio = 2;
    private const double ProbeFrameOverrunFloorUs = 5_000;

    /// <summary>Parking counts only within this time of the reels last moving.</summary>
    private const long ProbeMotionWindowUs = 250_000;

    /// <summary>How often the probe logs a heartbeat.</summary>
    private const long ProbeHeartbeatUs = 10_000_000;

    /// <summary>The most lines one session's probe log holds.</summary>
    private const int ProbeMaxLines = 5_000;

    /// <summary>The monospaced face of reports and dumps.</summary>
    private static FontFamily MonoFont => new("Consolas");

    /// <summary>A dialog measure scaled by the text size the user has chosen in Windows.</summary>
    private static double ScaleMetric(double value) => value * new Windows.UI.ViewManagement.UISettings().TextScaleFactor;

    /// <summary>A font size scaled the same way.</summary>
    private static double ScaleFontSize(double size) => ScaleMetric(size);

    /// <summary>The checkout this build runs from, where it runs from one; for the CLI recipes.</summary>
    private static string? CheckoutRootPath => _checkoutRoot?.FullName;

    /// <summary>The nearest folder above the program that holds the solution, or null.</summary>
    private static DirectoryInfo? ResolveCheckoutRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "Sellaren.sln"))) return dir;
        }
        return null;
    }

    private static bool ResolveDebuggerAttached() => Debugger.IsAttached;

    /// <summary>The dialog texts the window looks up by key, filled with their arguments.</summary>
    private static readonly Dictionary<string, string> DialogText = new(StringComparer.Ordinal)
    {
        ["devices_title"] = "Devices",
        ["devices_add"] = "Add {0}",
        ["done"] = "Done",
        ["revert"] = "Revert",
        ["cancel"] = "Cancel",
        ["touch_survey_result_title"] = "Touch survey",
        ["touch_survey_done"] = "Done",
    };

    private static string F(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, DialogText[key], args);
}
