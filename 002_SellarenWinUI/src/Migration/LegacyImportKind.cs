namespace Sellaren.WinUI.Migration;

/// <summary>What sort of thing an import line carries over from a previous installation.</summary>
internal enum LegacyImportKind
{
    Settings,
    Layouts,
    Batteries,
    SavedGames,
    PlayStats,
    ProgramRecords,
    Log,
}
