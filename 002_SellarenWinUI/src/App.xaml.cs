using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Sellaren.Cabinet.Sound;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Electrocoin;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Linked;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Sellaren.WinUI;

public partial class App : Application
{
    private Window? _window;

    private const uint MB_ICONERROR = 0x10;

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    public static BundleProfileHeals ProfileHeals { get; } = new();

    public App()
    {
        StartupTimeline.Process.Mark("application");
        InitializeComponent();

        // Drops a data-folder setting whose folder is gone before anything later resolves the data
        // folder.
        string? staleDataDir = PortableMode.DropStaleDataDir();
        if (staleDataDir != null)
        {
            OpenLog.Write("start: ignoring SELLAREN_DATA_DIR \"" + staleDataDir + "\": the folder is gone and is not the account's choice");
        }

        // Only the parent process settles the data folder; a child started with "--window" skips
        // it.
        if (!IsArcadeChildProcess())
        {
            DataFolderChoice.CompleteAtStartup();
        }

        WerCrashDumps.Register();
        CrashBreadcrumb.Start();

        Current.UnhandledException += (_, e) =>
            CrashLog.AppendUnhandled("XAML", e.Exception, e.Message, null, null);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            CrashLog.AppendUnhandled("AppDomain", e.ExceptionObject as Exception, null, e.IsTerminating, e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            CrashLog.AppendUnhandled("UnobservedTask", e.Exception, null, false, null);
            // The exception is already logged; marking it observed stops the runtime from raising
            // it further.
            e.SetObserved();
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        StartupTimeline.Process.Mark("launch");
        bool arcadeChild = IsArcadeChildProcess();
        MachineSoundProbe.UseFileBesideApp();
        LegacyExtensionMigration.Run(arcadeChild);
        InstallDefaults.ApplyIfFirstInstall(arcadeChild);
        LayoutBundleWriter.GeneratorStamp = AppVersionInfo.GeneratorStamp;

        // The log is wired before loading so messages from TryLoadFromLayoutsFolder reach the
        // corrections log.
        ProfileHeals.Log = CorrectionsLog.Write;
        PublishedCorrections.Heals = ProfileHeals;
        bool tableLoaded = ProfileHeals.TryLoadFromLayoutsFolder(LayoutsLocation.Resolve());
        ProfileHeals.OtherBoardsEnabled = MainWindow.LoadSettings().UsePublishedCorrections;
        CorrectionsLog.Write(
            $"build {AppVersionInfo.InstalledVersion} at {AppContext.BaseDirectory}: {(tableLoaded ? "corrections table loaded" : "no corrections table found")}, "
            + $"other boards {(ProfileHeals.OtherBoardsEnabled ? "on" : "off")}");
        // Board sets take the corrections only after the table is loaded and the other-boards
        // setting is applied.
        BoardSets.ApplyCorrections(ProfileHeals);
        if (LinkedLayouts.For("electrocoin") is ElectrocoinLinkedLayouts electrocoinLayouts)
        {
            electrocoinLayouts.Heals = ProfileHeals;
        }

        // The field-test window returns before the main window is built and sits outside the try,
        // so its failures reach only the unhandled-exception handlers.
        if (FieldTestWindow.IsRequested())
        {
            FieldTestWindow fieldTest = new();
            _window = fieldTest;
            fieldTest.Activate();
            return;
        }

        try
        {
            StartupTimeline.Process.Mark("window");
            MainWindow window = new();
            _window = window;
            StartupTimeline.Process.Mark("show and first frame");
            window.Activate();
            window.BringToForeground();
            // The immediate call can run before activation settles; this queued second call runs
            // after the dispatcher finishes the current work, so the window comes forward once it
            // is shown.
            window.DispatcherQueue.TryEnqueue(window.BringToForeground);
        }
        catch (Exception ex)
        {
            CrashLog.AppendUnhandled("Startup", ex, null, true, null);
            // The failure is already written to the crash log above; the breadcrumb is marked
            // clean before Environment.Exit(1) ends the process.
            CrashBreadcrumb.MarkCleanExit();
            // The main window failed, so the error goes through a plain Win32 message box with no
            // owner window.
            MessageBoxW(IntPtr.Zero,
                "SELLAREN could not start:\n\n" + ex.Message + "\n\nDetails are in crash.log beside the SELLAREN executable.",
                "SELLAREN",
                MB_ICONERROR);
            Environment.Exit(1);
        }
    }

    private static bool IsArcadeChildProcess() => CommandLineArgs.HasFlag("--window");
}

/// <summary>
/// Decides whether the window-scope accelerator handles a key chord. In kiosk mode only live kiosk
/// chords run; otherwise every chord runs unless the Machines overlay is open, where only a bare
/// Escape gets through.
/// </summary>
public static class AppChordGate
{
    private const int KeyEscape = 27;

    public static bool Runs(int key, int modifiers, bool kioskMode, bool machinesOverlayOpen)
    {
        if (kioskMode) return KioskChords.IsLive(key, modifiers);
        // Escape gets through only with no modifiers, so Shift+Escape is blocked while the overlay
        // is open.
        return !machinesOverlayOpen || (key == KeyEscape && modifiers == 0);
    }
}

/// <summary>
/// Build identity read from install.marker ("&lt;edition&gt; &lt;version&gt;") beside the executable.
/// Without a marker the executable is a development run and reports the assembly version.
/// </summary>
internal static class AppVersionInfo
{
    private const string MarkerName = "install.marker";

    internal const string TesterEdition = "tester";

    /// <summary>
    /// Display line built from install.marker, or the development line from the informational
    /// version when there is no marker.
    /// </summary>
    public static string DisplayLine
    {
        get
        {
            try
            {
                string marker = Path.Combine(AppContext.BaseDirectory, MarkerName);
                // Any read failure falls through to the development line, so an unreadable marker
                // reports as a development build.
                if (File.Exists(marker)) return Format(File.ReadAllText(marker).Trim(), AssemblyVersion());
            }
            catch
            {
            }

            // AssemblyVersion has already cut at '+', so this fallback never carries build
            // metadata.
            return DevelopmentLine(string.IsNullOrWhiteSpace(InformationalVersion())
                ? AssemblyVersion()
                : InformationalVersion());
        }
    }

    /// <summary>
    /// The development-run display line: the version before '+', then the first eight characters of
    /// the build metadata and any suffix after it.
    /// </summary>
    internal static string DevelopmentLine(string informationalVersion)
    {
        string v = string.IsNullOrWhiteSpace(informationalVersion) ? "unknown" : informationalVersion.Trim();
        int plus = v.IndexOf('+');
        if (plus < 0) return "Version " + v + " (development build)";
        string suffix = v[(plus + 1)..];
        // Cuts at the first '.' or '-'. "1.2.0+abcdef123456.7" gives hash "abcdef12" and extras
        // "7", so "Version 1.2.0 (development build, abcdef12 7)".
        int cut = suffix.IndexOfAny(['.', '-']);
        string hash = cut < 0 ? suffix : suffix[..cut];
        string extras = cut < 0 ? string.Empty : suffix[cut..].TrimStart('.', '-');
        if (hash.Length > 8) hash = hash[..8];
        string tag = extras.Length == 0 ? hash : hash + " " + extras;
        // "1.2.0+" leaves an empty tag and gives "Version 1.2.0 (development build)".
        return tag.Length == 0
            ? "Version " + v[..plus] + " (development build)"
            : $"Version {v[..plus]} (development build, {tag})";
    }

    /// <summary>
    /// The build's generator stamp, written into the layout bundles it produces.
    /// </summary>
    public static string GeneratorStamp
    {
        get
        {
            try
            {
                string marker = Path.Combine(AppContext.BaseDirectory, MarkerName);
                if (File.Exists(marker)) return StampFrom(File.ReadAllText(marker), AssemblyVersion());
            }
            catch
            {
            }

            return "SELLAREN " + AssemblyVersion() + " (dev)";
        }
    }

    /// <summary>
    /// "SELLAREN 1.1.0 (public)" from marker text "public 1.1.0"; single-word markers stamp the bare word.
    /// </summary>
    internal static string StampFrom(string markerText, string fallbackVersion)
    {
        // A null separator array splits on any whitespace, and empty entries are dropped.
        string[] parts = string.IsNullOrWhiteSpace(markerText)
            ? []
            : markerText.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        // Words after the second are ignored: "Public 1.1.0 x" gives "SELLAREN 1.1.0 (public)".
        return parts.Length switch
        {
            >= 2 => $"SELLAREN {parts[1]} ({parts[0].ToLowerInvariant()})",
            1 => "SELLAREN " + parts[0],
            _ => "SELLAREN " + fallbackVersion + " (dev)",
        };
    }

    /// <summary>
    /// The edition from the installed marker, null without one.
    /// </summary>
    public static string? InstalledEdition
    {
        get
        {
            try
            {
                string marker = Path.Combine(AppContext.BaseDirectory, MarkerName);
                if (File.Exists(marker)) return EditionFromMarker(File.ReadAllText(marker));
            }
            catch
            {
            }

            return null;
        }
    }

    /// <summary>
    /// The version as the marker records it, or null without a marker.
    /// </summary>
    public static string? InstalledVersion
    {
        get
        {
            try
            {
                string marker = Path.Combine(AppContext.BaseDirectory, MarkerName);
                if (File.Exists(marker)) return VersionFromMarker(File.ReadAllText(marker));
            }
            catch { }

            return null;
        }
    }

    /// <summary>
    /// The last word of the marker is the version; a one-word marker yields itself.
    /// </summary>
    internal static string? VersionFromMarker(string markerText)
    {
        if (string.IsNullOrWhiteSpace(markerText)) return null;
        string[] parts = markerText.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        // Format and StampFrom take the second word, but this takes the last; they agree only on
        // markers of two words.
        return parts.Length < 1 ? null : parts[^1];
    }

    public static bool IsPublicRelease => string.Equals(InstalledEdition, "public", StringComparison.OrdinalIgnoreCase);

    public static bool IsPrivateRelease => IsPrivateEdition(InstalledEdition);

    internal static bool IsPrivateEdition(string? edition) => string.Equals(edition, "private", StringComparison.OrdinalIgnoreCase);

    public static bool IsTester => string.Equals(InstalledEdition, TesterEdition, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// First word of the marker: "public 1.1.0" -> "public". A single-word marker yields null.
    /// </summary>
    internal static string? EditionFromMarker(string markerText)
    {
        if (string.IsNullOrWhiteSpace(markerText)) return null;
        string[] parts = markerText.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        // A legacy one-word marker has no edition, so IsPublicRelease, IsPrivateRelease and
        // IsTester are all false for it.
        return parts.Length < 2 ? null : parts[0];
    }

    /// <summary>
    /// Marker text "&lt;edition&gt; &lt;version&gt;" becomes
    /// "Version &lt;version&gt; (&lt;Edition&gt;)".
    /// </summary>
    internal static string Format(string? markerText, string fallbackVersion)
    {
        string edition = string.Empty;
        string version = string.Empty;
        if (!string.IsNullOrWhiteSpace(markerText))
        {
            string[] parts = markerText.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                edition = parts[0];
                version = parts[1];
            }
            else if (parts.Length == 1)
            {
                // Legacy marker written before the edition word existed.
                version = parts[0];
            }
        }

        // An empty or whitespace-only marker falls back to the assembly version with no edition
        // suffix.
        if (string.IsNullOrEmpty(version)) version = fallbackVersion;

        // Only the first letter is raised: "public" gives "Public", and "PUBLIC" stays as it is.
        string suffix = edition.Length == 0
            ? string.Empty
            : $" ({char.ToUpperInvariant(edition[0])}{edition[1..]})";

        return "Version " + version + suffix;
    }

    private static string? InformationalVersion() =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

    private static string AssemblyVersion()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string? informational = InformationalVersion();
        if (!string.IsNullOrWhiteSpace(informational))
        {
            int plus = informational.IndexOf('+');
            // "1.2.0+abc" gives "1.2.0".
            return plus < 0 ? informational : informational[..plus];
        }
        return assembly.GetName().Version?.ToString() ?? "unknown";
    }
}
