using Sellaren.WinUI.Library;

namespace Sellaren.WinUI;

/// <summary>
/// The callbacks the Settings window drives the running player through — the handful of settings
/// that need the player (chrome, layout, the snap grid, the autoplay driver) live there, so opening
/// Settings can't reach in and rewrite them as a side effect.
/// </summary>
public sealed record SettingsWindowHooks(
    Action ApplyArtworkDetail,
    Action ApplyGridSnap,
    Action ApplyStationChrome,
    Action ApplyStatsPanel,
    Action ApplyAutoplayDriver,
    Action ApplyActivityLogging,
    Func<IReadOnlyList<int>> PlayerStations,
    Action ForgetDesktopMachinePlacement)
{
  /// <summary>
  /// The library the Settings window shows and rolls back. Null when there is none.
  /// </summary>
  public LibraryService? Library { get; init; }

  /// <summary>
  /// Rolls the player's cabinets back to a snapshot the library just restored.
  /// </summary>
  public Action ApplyLibraryArchive { get; init; } = () => { };

  /// <summary>
  /// Applies a changed frame rate to the player.
  /// </summary>
  public Action ApplyFrameRate { get; init; } = () => { };

  /// <summary>
  /// Toggles the window's always-on-top flag.
  /// </summary>
  public Action<bool> SetAlwaysOnTop { get; init; } = _ => { };

  /// <summary>
  /// The cabinet display's refresh rate, in Hz. Returns 0 when it is not known.
  /// </summary>
  public Func<double> CabinetDisplayRateHz { get; init; } = () => 0d;

  /// <summary>
  /// A do-nothing set of hooks. Every callback is a no-op, PlayerStations returns an empty list,
  /// Library stays null and the init-only properties keep their empty defaults.
  /// </summary>
  public static SettingsWindowHooks None { get; } = new(
      ApplyArtworkDetail: () => { },
      ApplyGridSnap: () => { },
      ApplyStationChrome: () => { },
      ApplyStatsPanel: () => { },
      ApplyAutoplayDriver: () => { },
      ApplyActivityLogging: () => { },
      PlayerStations: () => Array.Empty<int>(),
      ForgetDesktopMachinePlacement: () => { });
}
