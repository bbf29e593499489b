using System.Runtime.Versioning;
using System.Text.Json.Nodes;

namespace Sellaren.WinUI.Migration;

/// <summary>
/// What EFME and PFME left on this computer: their data folders, their layouts folders and the
/// folders they wrote play stats into. A folder that is not there is null, so the import offers
/// nothing from it.
/// </summary>
internal sealed record LegacyImportSources
{
    /// <summary>EFME's data folder: its settings, batteries, DIP overrides and saved games.</summary>
    public string? EfmeDataDir { get; init; }

    /// <summary>The folder EFME kept its layouts in.</summary>
    public string? EfmeLayoutsDir { get; init; }

    /// <summary>The folder EFME wrote its play-stats records into.</summary>
    public string? EfmePlayStatsDir { get; init; }

    /// <summary>PFME's data folder: its settings, batteries, machine states and program records.</summary>
    public string? PfmeDataDir { get; init; }

    /// <summary>The folder PFME kept its layouts in.</summary>
    public string? PfmeLayoutsDir { get; init; }

    /// <summary>The folder PFME wrote its play-stats records into.</summary>
    public string? PfmePlayStatsDir { get; init; }

    /// <summary>The layouts PFME installed beside itself, which its uninstaller deletes.</summary>
    public string? PfmeShippedLayoutsDir { get; init; }

    /// <summary>Every folder found; an import never writes inside any of them.</summary>
    public IEnumerable<string> Roots =>
        new[]
        {
            EfmeDataDir, EfmeLayoutsDir, EfmePlayStatsDir,
            PfmeDataDir, PfmeLayoutsDir, PfmePlayStatsDir, PfmeShippedLayoutsDir,
        }.OfType<string>();

    /// <summary>True when either program left anything behind.</summary>
    public bool HasAny => Roots.Any();

    /// <summary>
    /// Looks where EFME and PFME kept their files, as SELLAREN keeps its own: the data folder under
    /// the account's local application data, the layouts folder the program's settings name (else
    /// the one an earlier import found, else <c>Documents\&lt;app&gt;\Layouts</c>), and the play
    /// stats in <c>Documents\&lt;app&gt;\Logs</c>.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static LegacyImportSources DiscoverOnThisMachine() => Discover(
        new RegistryLegacyFolderStore(),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));

    /// <summary>The discovery itself, against the folders and store it is handed.</summary>
    internal static LegacyImportSources Discover(
        ILegacyFolderStore store, string localAppData, string documents, string programFiles)
    {
        string? efmeData = Existing(Path.Combine(localAppData, "EFME"));
        string? pfmeData = Existing(Path.Combine(localAppData, "PFME"));
        return new LegacyImportSources
        {
            EfmeDataDir = efmeData,
            EfmeLayoutsDir = LayoutsFolderOf(efmeData)
                ?? Existing(store.Read(LegacyLayoutFolders.FoundValueName(LegacyApp.Efme)))
                ?? Existing(Path.Combine(documents, "EFME", "Layouts")),
            EfmePlayStatsDir = Existing(Path.Combine(documents, "EFME", "Logs")),
            PfmeDataDir = pfmeData,
            PfmeLayoutsDir = LayoutsFolderOf(pfmeData)
                ?? Existing(store.Read(LegacyLayoutFolders.FoundValueName(LegacyApp.Pfme)))
                ?? Existing(Path.Combine(documents, "PFME", "Layouts")),
            PfmePlayStatsDir = Existing(Path.Combine(documents, "PFME", "Logs")),
            PfmeShippedLayoutsDir = Existing(Path.Combine(programFiles, "PFME", "Layouts")),
        };
    }

    /// <summary>
    /// Remembers the layouts folders found, so the next import, and the layouts folder settings,
    /// look in the same place even after the program that named them is gone.
    /// </summary>
    public void Remember(ILegacyFolderStore store)
    {
        if (EfmeLayoutsDir is { } efme) store.Write(LegacyLayoutFolders.FoundValueName(LegacyApp.Efme), efme);
        if (PfmeLayoutsDir is { } pfme) store.Write(LegacyLayoutFolders.FoundValueName(LegacyApp.Pfme), pfme);
    }

    /// <summary>The layouts folder a program's own settings file names, when it is there.</summary>
    private static string? LayoutsFolderOf(string? dataDir) =>
        dataDir is not null
        && LegacyImportSettingsMerge.Read(Path.Combine(dataDir, "settings.json")) is { } settings
        && settings["layoutsFolder"] is JsonValue value && value.TryGetValue(out string? folder)
            ? Existing(folder)
            : null;

    private static string? Existing(string? path) =>
        !string.IsNullOrWhiteSpace(path) && Directory.Exists(path) ? Path.GetFullPath(path) : null;
}
