namespace Sellaren.WinUI.Migration;

/// <summary>Where an import from EFME and PFME writes in SELLAREN.</summary>
/// <param name="DataDir">SELLAREN's data folder: settings, batteries and saved games.</param>
/// <param name="PfmeBoardDataDir">The arcade board's folder inside it, for PFME's batteries and program records.</param>
/// <param name="LayoutsDir">SELLAREN's layouts folder.</param>
/// <param name="PlayStatsDir">Where SELLAREN writes play statistics; null when it has no such folder.</param>
internal sealed record LegacyImportTargets(string DataDir, string PfmeBoardDataDir, string LayoutsDir, string? PlayStatsDir);
