using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Layout;

namespace Sellaren.WinUI;

/// <summary>
/// Everything the host needs to stand up one machine, gathered once so every caller builds the same engine.
/// Kept as a plain record rather than passing the settings page along so the cabinet views never reach back
/// into settings state.
/// </summary>
public sealed record CabinetHostRequest
{
    /// <summary>The program ROM's bytes.</summary>
    public byte[]? GameRom { get; init; }

    /// <summary>The sound ROM's bytes, or null when there isn't one.</summary>
    public byte[]? SoundRom { get; init; }

    /// <summary>The profile's battery EPROM path, if it has one.</summary>
    public string? BatteryPath { get; init; }

    /// <summary>The profile being run.</summary>
    public RomProfile? Profile { get; init; }

    /// <summary>The profile's JSON text.</summary>
    public string? ProfileJson { get; init; }

    /// <summary>A .sellaren bundle layout, or null for a loose-file profile.</summary>
    public LayoutBundle? Bundle { get; init; }

    /// <summary>Where the bundle lives on disk.</summary>
    public string? BundlePath { get; init; }

    /// <summary>Baked-in DIP switches, when present.</summary>
    public byte? DipSwitches { get; init; }

    /// <summary>Page B's program ROM bytes for a dual-ROM game, or null.</summary>
    public byte[]? GamePageBRom { get; init; }

    /// <summary>A link index for the % display, or null for a plain game.</summary>
    public int? PercentLinkIndex { get; init; }

    /// <summary>Whether the linked game writes the selected-page % (else the Option %).</summary>
    public bool? ReportSelectedPercentage { get; init; }

    /// <summary>Whether the battery EPROM should be loaded.</summary>
    public bool LoadBattery { get; init; } = true;

    /// <summary>
    /// A machine already built for this request, adopted instead of built, so the same ROM isn't validated
    /// twice over. Null builds one from the fields above.
    /// </summary>
    public Machine? AdoptMachine { get; init; }
}
