namespace Sellaren.WinUI;

/// <summary>
/// How a finished change to a machine's configuration lands: the new name, board and profile JSON, whether
/// the machine has to be relaunched, and any sound ROM, battery or program file paths involved.
/// </summary>
public sealed record ConfigurationChanges(
    string? Name,
    string? Board,
    string? ProfileJsonAfter,
    bool NeedsRelaunch,
    string? SoundRomPath,
    string? BatteryPath,
    string? ProgramPath)
{
    /// <summary>True when any sound ROM, battery or program file path is set.</summary>
    public bool HasFiles => SoundRomPath is not null || BatteryPath is not null || ProgramPath is not null;
}
