namespace Sellaren.WinUI.Migration;

/// <summary>What an import from EFME and PFME did, as the closing message tells it.</summary>
/// <param name="Copied">Files copied, settings files merged included.</param>
/// <param name="Skipped">Files left out because SELLAREN already had them.</param>
/// <param name="Failures">One line for each file that could not be copied.</param>
/// <param name="SettingsReplaced">True when SELLAREN's settings file was rewritten with the imported settings.</param>
/// <param name="SettingsBackup">The dated copy of SELLAREN's previous settings, or null when none was made.</param>
internal sealed record LegacyImportResult(
    int Copied,
    int Skipped,
    IReadOnlyList<string> Failures,
    bool SettingsReplaced,
    string? SettingsBackup)
{
    /// <summary>The machines SELLAREN already had, as "origin machine", whose old files were not copied.</summary>
    public IReadOnlyList<string> SkippedMachines { get; init; } = [];

    /// <summary>Of those, the machines that were given the board memory their SELLAREN copy lacked.</summary>
    public IReadOnlyList<string> CompletedMachines { get; init; } = [];

    /// <summary>The PFME settings that have no home in SELLAREN, one readable line each.</summary>
    public IReadOnlyList<string> SettingsNotCarried { get; init; } = [];
}
