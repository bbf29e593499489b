using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Sellaren.Layout;
using Sellaren.Layout.Library;

namespace Sellaren.WinUI.Migration;

/// <summary>
/// Importer for SELLAREN's predecessors: looks for EFME's and PFME's files, lets the user choose
/// what comes, and returns everything as a plan the wizard can tick through before anything is
/// written.
///
/// <para>
/// Battery files keep the machine name they were saved under. A machine SELLAREN already has is
/// left as SELLAREN has it; only board memory SELLAREN's copy lacks is added beside it.
/// </para>
/// </summary>
internal static partial class LegacyImporter
{
    /// <summary>The empty stamp left in SELLAREN's data folder once the import has been offered.</summary>
    public const string OfferedStampName = ".legacy-import-offered";

    /// <summary>PFME's folder name for its arcade board battery.</summary>
    public const string PfmeBoardFolderName = "pluto6";

    private const string Efme = "EFME";
    private const string Pfme = "PFME";
    private const string RomIndexFileName = "rom-index.json";

    /// <summary>
    /// The machine PFME's root files belong to: they are kept together as a single battery's set
    /// under this name rather than being assigned to a game.
    /// </summary>
    private const string PfmeUnscopedMachine = "unscoped battery";

    // The files that make up one EFME battery, longest suffix first.
    private static readonly string[] EfmeBatterySuffixes =
        [
            ".nvram.lifestats.json", ".nvram.bak", ".nvram", ".resume"
        ];

    /// <summary>
    /// .e2rom and .peripherals are also board memory, so they may be filled in beside a machine
    /// SELLAREN already has.
    /// </summary>
    private static readonly string[] PfmeBatterySuffixes = [".nvram.lifestats.json", ".nvram", ".e2rom", ".peripherals"];

    // Board memory (EEPROM and peripheral memory) that may be added beside a machine SELLAREN already has.
    private static readonly string[] BoardMemorySuffixes = [".e2rom", ".peripherals"];

    /// <summary>The root files a PFME station keeps: PFME keeps one battery image per machine.</summary>
    private static readonly string[] PfmeUnscopedFiles = ["nvram.bin", "nvram.bin.lifestats.json", "machine.state"];

    public static bool ShouldOffer(LegacyImportSources sources, LegacyImportTargets targets)
    {
        // Only the stamp's existence is checked; its content is never read.
        return sources.HasAny && !File.Exists(Path.Combine(targets.DataDir, OfferedStampName));
    }

    public static void MarkOffered(LegacyImportTargets targets)
    {
        try
        {
            Directory.CreateDirectory(targets.DataDir);
            // A failure here is swallowed, so the stamp may be missing and the offer repeated.
            File.WriteAllText(Path.Combine(targets.DataDir, OfferedStampName), DateTime.UtcNow.ToString("O"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The import will simply be offered again next start.
        }
    }

    public static IReadOnlyList<LegacyImportItem> Scan(LegacyImportSources sources, LegacyImportTargets targets)
    {
        var items = new List<LegacyImportItem>();
        var efme = sources.EfmeDataDir;
        if (efme != null)
        {
            AddSettings(items, efme, targets);
            AddFiles(items, Efme, LegacyImportKind.Batteries, "Battery images and DIP settings",
                     "each machine's meters, credits and DIP switches", efme, targets.DataDir,
                     TopLevel(efme, IsEfmeBatteryFile), EfmeMachine);
            AddFiles(items, Efme, LegacyImportKind.SavedGames, "Saved games",
                     "named snapshots and save states", efme, targets.DataDir,
                     Below(efme, "snapshots").Concat(Below(efme, "savestates")));
        }

        // Play-stats records are offered only when they live somewhere other than SELLAREN's own folder.
        var efmePlay = sources.EfmePlayStatsDir;
        // No unified play-stats folder means no play-stats records are offered at all.
        if (efmePlay != null && targets.PlayStatsDir is { } unifiedStats && !SamePath(efmePlay, unifiedStats))
        {
            AddFiles(items, Efme, LegacyImportKind.PlayStats, "Play-stats records",
                     "the per-game records EFME wrote while play stats were being recorded",
                     efmePlay, unifiedStats, Enumerate(efmePlay, "*.csv", SearchOption.TopDirectoryOnly));
        }

        var efmeLayouts = sources.EfmeLayoutsDir;
        if (efmeLayouts != null)
        {
            AddLayouts(items, Efme, efmeLayouts, recursive: false, targets);
        }

        var pfme = sources.PfmeDataDir;
        if (pfme != null)
        {
            // efmeSettingsToo reads the items gathered so far, so AddSettings must run before this
            // call or PFME's detail text will never mention EFME winning.
            AddPfmeSettings(items, pfme, targets,
                            efmeSettingsToo: items.Exists(i => i.Origin == Efme && i.Kind == LegacyImportKind.Settings));
            AddFiles(items, Pfme, LegacyImportKind.Batteries, "Battery images and machine states",
                     $"each machine's meters, credits, settings memory and saved state, for the machines {Pfme} ran",
                     pfme, targets.PfmeBoardDataDir, TopLevel(pfme, IsPfmeBatteryFile), PfmeMachine,
                     PfmeNotCarried(pfme));
            AddFiles(items, Pfme, LegacyImportKind.ProgramRecords,
                     "Program records", "what PFME learned about each program, and where it found each layout's ROM",
                     pfme, targets.PfmeBoardDataDir,
                     Below(pfme, "programs").Concat(TopLevel(pfme,
                         name => string.Equals(name, RomIndexFileName, StringComparison.OrdinalIgnoreCase))));
        }

        var pfmePlay = sources.PfmePlayStatsDir;
        if (pfmePlay != null && targets.PlayStatsDir is { } unifiedPfmeStats && !SamePath(pfmePlay, unifiedPfmeStats))
        {
            AddFiles(items, Pfme, LegacyImportKind.PlayStats, "Play-stats records",
                     $"the per-game records {Pfme} wrote while play stats were being recorded",
                     pfmePlay, unifiedPfmeStats, Enumerate(pfmePlay, "playstats-*.csv", SearchOption.TopDirectoryOnly));
        }

        var pfmeLayouts = sources.PfmeLayoutsDir;
        // The same folder configured for both predecessors is offered once, under EFME.
        if (pfmeLayouts != null && !SamePath(pfmeLayouts, sources.EfmeLayoutsDir))
        {
            AddLayouts(items, Pfme, pfmeLayouts, recursive: true, targets);
        }

        // PFME also shipped layouts; its uninstaller deletes that folder, so it is offered as
        // its own piece rather than inside PFME's saved layouts above.
        var shipped = sources.PfmeShippedLayoutsDir;
        if (shipped != null && !SamePath(shipped, sources.PfmeLayoutsDir) && !SamePath(shipped, sources.EfmeLayoutsDir))
        {
            AddLayouts(items, Pfme, shipped, recursive: true, targets,
                       title: "Layouts that came with PFME",
                       note: " PFME's uninstaller deletes these, so copy them now to keep them.");
        }

        return items;
    }

    /// <param name="now">Stamps the backup copy made before settings are merged over SELLAREN's own.</param>
    public static LegacyImportResult Execute(IEnumerable<LegacyImportItem> chosen, LegacyImportSources sources,
                                             LegacyImportTargets targets, DateTime now)
    {
        int copied = 0, skipped = 0;
        var failures = new List<string>();
        var skippedMachines = new List<string>();
        var completedMachines = new List<string>();
        var sourceRoots = sources.Roots.ToArray();
        // Materialised once because the chosen items are walked twice.
        var execute = chosen.ToArray();
        var settings = MergeSettings(
            execute.Where(i => i.Kind == LegacyImportKind.Settings && i.Files.Count > 0).ToArray(),
            sources, sourceRoots, now, failures);
        copied += settings.Applied;

        foreach (var item in execute.Where(i => i.Kind != LegacyImportKind.Settings))
        {
            foreach (var set in Sets(item.Files))
            {
                // A predecessor's own folder is never written to.
                var animated = set.FirstOrDefault(file => sourceRoots.Any(root => IsInside(file.Target, root)));
                if (animated != null)
                {
                    failures.Add($"{animated.Target}: inside {item.Origin}'s own folder, which is never written to");
                    continue;
                }

                // Any one file already in SELLAREN makes the whole set SELLAREN's, so a machine is never
                // assembled from two copies' files.
                if (set.Any(file => File.Exists(file.Target)))
                {
                    // SELLAREN already has this set: only the board memory its copy lacks is added.
                    var fillable = set.Where(IsMissingBoardMemory).ToArray();
                    // Every file not filled in counts as skipped, including those already present.
                    skipped += set.Length - fillable.Length;
                    var filled = CopyEach(fillable, failures);
                    copied += filled;
                    // A set without a machine is a single file and is counted only in skipped, not
                    // in the machine lists.
                    if (set[0].Machine is { } name)
                    {
                        skippedMachines.Add($"{item.Origin} {name}");
                        // A machine counts as completed only when at least one piece of board
                        // memory was actually added.
                        if (filled > 0)
                        {
                            completedMachines.Add($"{item.Origin} {name}");
                        }
                    }

                    continue;
                }

                copied += CopyEach(set, failures);
            }
        }

        return new LegacyImportResult(copied, skipped, failures, settings.Applied > 0, settings.Backup)
        {
            SkippedMachines = skippedMachines,
            CompletedMachines = completedMachines,
            SettingsNotCarried = settings.NotCarried ?? Array.Empty<string>()
        };
    }

    private readonly record struct SettingsOutcome(int Applied, string Backup, IReadOnlyList<string> NotCarried);

    private static SettingsOutcome MergeSettings(LegacyImportItem[] lines, LegacyImportSources sources,
                                                                          string[] sourceRoots, DateTime now,
                                                                          List<string> failures)
    {
        if (lines.Length == 0)
        {
            // default leaves NotCarried null, which is why Execute substitutes an empty array when
            // building the result.
            return default;
        }
        // Both settings items point at the same settings.json in the data folder, so the first
        // line's target stands for all of them.
        var target = lines[0].Files[0].Target;
        if (sourceRoots.Any(root => IsInside(target, root)))
        {
            failures.Add($"{target}: inside {lines[0].Origin}'s own folder, which is never written to");
            return default;
        }

        // SELLAREN's file first; an unreadable one is merged into as if it were empty.
        var merged = LegacyImportSettingsMerge.Read(target) ?? new JsonObject();
        var applied = 0;
        JsonObject efmeApplied = null;
        var notCarried = new List<string>();
        // false sorts before true, so EFME's line is merged first and its transcribed values then
        // become the protected keys for PFME's pass; that is how EFME's choice wins where both set
        // a value.
        foreach (var line in lines.OrderBy(l => l.Origin != Efme))
        {
            // The file may have moved or stopped parsing since the scan: its line is skipped.
            var source = LegacyImportSettingsMerge.Read(line.Files[0].Source);
            if (source == null)
            {
                failures.Add($"{line.Files[0].Source}: not a settings file SELLAREN can read");
                continue;
            }

            if (line.Origin == Efme)
            {
                var transcribed = LegacyImportSettingsMerge.EfmeUnderSellarenNames(source);
                LegacyImportSettingsMerge.Into(merged, transcribed, protectedKeys: null);
                LegacyImportSettingsMerge.ClearLogFolderInside(merged, sources.EfmeDataDir);
                // Stays null when EFME's settings were not chosen or could not be read, and then
                // PFME's merge protects nothing, the same as the null passed for EFME itself.
                efmeApplied = transcribed;
            }
            else
            {
                var transcribed = LegacyImportPfmeSettings.Map(source, merged, sources.PfmeDataDir, notCarried);
                LegacyImportSettingsMerge.Into(merged, transcribed, efmeApplied);
            }

            applied++;
        }
        // Every chosen source was unreadable, so neither a backup nor a new file is written.
        if (applied == 0)
        {
            return default;
        }

        string backup = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (File.Exists(target))
            {
                backup = Path.Combine(Path.GetDirectoryName(target)!, $"settings.before-import-{now:yyyyMMdd-HHmmss}.json");
                // Names go down to the second; a second import within the same second replaces
                // that backup.
                File.Copy(target, backup, overwrite: true);
            }

            // The merged text is written beside the target and then moved over it, so a failed
            // write leaves SELLAREN's current file as it was.
            var growing = target + ".import-tmp";
            File.WriteAllText(growing, LegacyImportSettingsMerge.ToText(merged));
            File.Move(growing, target, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            failures.Add($"{target}: {ex.Message}");
            // Applied is zeroed so the result reports no settings carried, but a backup that was
            // already made is still reported.
            return new SettingsOutcome(Applied: 0, Backup: backup, Array.Empty<string>());
        }

        return new SettingsOutcome(Applied: applied, Backup: backup, notCarried);
    }

    // Files of one machine form one set; a file with no machine is a set of its own.
    private static IEnumerable<LegacyImportFile[]> Sets(IEnumerable<LegacyImportFile> files)
        => files.GroupBy(file => file.Machine ?? "\0" + file.Target, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.ToArray());

    /// <summary>
    /// Counts the files Execute will skip: those in sets SELLAREN already has, minus the board memory
    /// it will still add. This keeps the scan's figure in step with the copy.
    /// </summary>
    private static int LeftAlone(IEnumerable<LegacyImportFile> files) =>
        Sets(files).Where(set => set.Any(file => File.Exists(file.Target))).Sum(set => set.Count(file => !IsMissingBoardMemory(file)));

    /// <summary>
    /// Only board memory beside a battery SELLAREN already holds is filled in: for "battery-x.e2rom",
    /// Path.ChangeExtension gives "battery-x.nvram", which must exist at the target while the
    /// .e2rom itself must not. Files without a machine never qualify.
    /// </summary>
    private static bool IsMissingBoardMemory(LegacyImportFile file) =>
        file.Machine != null && BoardMemorySuffixes.Any(suffix => file.Target.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        && !File.Exists(file.Target) && File.Exists(Path.ChangeExtension(file.Target, ".nvram"));

    private static int CopyEach(IEnumerable<LegacyImportFile> files, List<string> failures)
    {
        var copied = 0;
        foreach (var file in files)
        {
            try
            {
                // One failed file is recorded and the rest still copy. A target that appeared
                // since the check fails the copy instead of being replaced.
                Directory.CreateDirectory(Path.GetDirectoryName(file.Target)!);
                // overwrite false: whatever the target holds now is SELLAREN's.
                File.Copy(file.Source, file.Target, overwrite: false);
                copied++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add($"{file.Source}: {ex.Message}");
            }
        }
        return copied;
    }

    private static string PfmeNotCarried(string pfme)
    {
        // Names the PFME data SELLAREN has no use for: the activity history and the reel calibration.
        var named = new List<string>();
        if (File.Exists(Path.Combine(pfme, "logs", "activity.db")))
        {
            named.Add("its activity history");
        }
        if (File.Exists(Path.Combine(pfme, "reel-calibration.json")))
        {
            named.Add("its reel calibration");
        }

        // Picks "it" or "them" to agree with how many items are named. The leading space lets the
        // text be appended straight after the reading.
        var dataKind = named.Count == 1 ? "it" : "them";
        return named.Count == 0 ? ""
            : $" Not carried, because SELLAREN has nothing that uses {dataKind}: PFME's {string.Join(" and ", named)}.";
    }

    private static void AddSettings(List<LegacyImportItem> items, string efme, LegacyImportTargets targets)
    {
        var source = Path.Combine(efme, "settings.json");
        if (!File.Exists(source))
        {
            return;
        }

        var target = Path.Combine(targets.DataDir, "settings.json");
        var detail = "Every preference" + (HasPacDriveMapping(source) ? ", including the PacDrive mapping," : "")
                   + " from EFME. Where EFME and SELLAREN both have a setting, EFME's choice is used; "
                   + "settings only SELLAREN has keep their current values. SELLAREN's current file is "
                   + "kept aside as a dated copy, and the settings apply the next time SELLAREN "
                   + "starts.";
        items.Add(new LegacyImportItem(Efme, LegacyImportKind.Settings, Title: "Settings", detail,
                                       new[]
                                       {
                                           new LegacyImportFile(source, target, null),
                                       },
                                       AlreadyPresent: File.Exists(target) ? 1 : 0));
    }

    private static void AddPfmeSettings(List<LegacyImportItem> items, string pfme, LegacyImportTargets targets,
                                        bool efmeSettingsToo)
    {
        var source = Path.Combine(pfme, "settings.json");
        var file = LegacyImportSettingsMerge.Read(source);
        // No readable settings file: nothing is offered.
        if (file == null)
        {
            return;
        }
        var notCarried = new List<string>();
        // Run against an empty object only to gather what PFME cannot carry for the detail text.
        // The mapped result is thrown away; Execute maps again over the real merged file.
        LegacyImportPfmeSettings.Map(file, new JsonObject(), pfme, notCarried);

        var target = Path.Combine(targets.DataDir, "settings.json");
        var detail = $"{Pfme}'s preferences, under SELLAREN's names for them: window placement, sound "
                   + "levels, visual effects, autoplay, arcade, logging and update choices"
                   + (HasPacDriveMapping(source) ? ", and the PacDrive mapping" : "") + ". "
                   + $"Where {Pfme} and SELLAREN both have a setting, {Pfme}'s choice is used"
                   + (efmeSettingsToo ? $", except that {Efme}'s wins when its settings are copied as well" : "")
                   + ". SELLAREN's current file is kept aside as a dated copy, and the settings apply "
                   + "the next time SELLAREN starts." + (notCarried.Count > 0
                       ? " Not carried: " + string.Join("; ", notCarried) + "." : "");
        items.Add(new LegacyImportItem(Pfme, LegacyImportKind.Settings, Title: "Settings", detail,
                                       new[]
                                       {
                                           new LegacyImportFile(source, target, null),
                                       },
                                       AlreadyPresent: File.Exists(target) ? 1 : 0));
    }

    private static void AddFiles(List<LegacyImportItem> items, string origin, LegacyImportKind kind, string title,
                                 string what, string sourceRoot, string targetRoot, IEnumerable<string> sourceFiles,
                                 Func<string, string> machineOf = null, string note = "")
    {
        // Each target mirrors the file's path relative to its source root. machineOf sees only the
        // file name.
        var files = sourceFiles
            .Select(source => new LegacyImportFile(source,
                                                   Path.Combine(targetRoot, Path.GetRelativePath(sourceRoot, source)),
                                                   machineOf?.Invoke(Path.GetFileName(source))))
            .ToArray();
        if (files.Length == 0)
        {
            return;
        }

        var leftAlone = LeftAlone(files);

        // A machine that already exists in SELLAREN is never overwritten: the import has no way
        // of saying which of the two copies is the right one. Scan computes the same sets
        // Execute does (Sets, above), so the list says exactly what will be copied.
        var kept = Sets(files).Where(set => set[0].Machine != null && set.Any(file => File.Exists(file.Target))).ToArray();
        var machines = kept.Length;
        // Of the machines held back, those that will still receive board memory.
        var missingMemory = kept.Count(set => set.Any(IsMissingBoardMemory));
        var reading = $"{files.Length} file{Plural(files.Length)}: {what}.";
        if (machines > 0)
        {
            reading += $" SELLAREN already has {machines} of these machines; {(machines == 1 ? "it is" : "they are")} left as SELLAREN has {(machines == 1 ? "it" : "them")}, "
                     + $"and none of {origin}'s files for {(machines == 1 ? "it is" : "them are")} copied in beside SELLAREN's";
            // Board memory SELLAREN's copy lacks is still added.
            reading += missingMemory > 0
                ? $", except that the settings memory {origin} kept beside the battery (EEPROM and peripheral memory) is added "
                + $"where SELLAREN's copy lacks it ({missingMemory} machine{Plural(missingMemory)}). "
                + "Nothing SELLAREN has is replaced."
                : ".";
        }
        else if (leftAlone > 0)
        {
            // Reached only when no machine is held back, so these are files without a machine,
            // such as saved games and records.
            reading += $" SELLAREN already has {leftAlone} of them, which are left as they are.";
        }

        items.Add(new LegacyImportItem(origin, kind, title, reading + note,
                                       files, leftAlone));
    }

    private static void AddLayouts(List<LegacyImportItem> items, string origin, string layoutsDir, bool recursive,
                                   LegacyImportTargets targets, string title = "Layouts", string note = "")
    {
        var depth = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        var efmeBundles = Bundles(layoutsDir, "*.efme", depth);
        var pfmeBundles = Bundles(layoutsDir, "*.pfme", depth);
        var sellarenBundles = Bundles(layoutsDir, "*.sellaren", depth);

        // Counts only .efme and .pfme bundles, taken before already-converted ones are removed.
        // Plural follows their sum.
        var reading = $"{efmeBundles.Length} .efme and {pfmeBundles.Length} .pfme layout{Plural(efmeBundles.Length + pfmeBundles.Length)} in {layoutsDir}";

        // Archived and blocked bundles are left behind: the library never lists them.
        int skippedInArchive = recursive
            ? Enumerate(layoutsDir, "*.?fme", depth).Count(path => InHiddenFolder(layoutsDir, path))
            : 0;
        string archived = skippedInArchive > 0
            ? $" {skippedInArchive} in blocked or archive folders {(skippedInArchive == 1 ? "is" : "are")} left behind."
            : "";

        // Also covers SELLAREN's layouts folder lying below the source folder. The item carries no
        // files, so the user is told but nothing is copied.
        if (SamePath(layoutsDir, targets.LayoutsDir) || IsInside(targets.LayoutsDir, layoutsDir))
        {
            // The source folder is SELLAREN's own: its layouts already show in the library,
            // so copying them would only list the same files twice.
            items.Add(new LegacyImportItem(origin, LegacyImportKind.Layouts, title,
                                           $"{reading}. SELLAREN already uses this folder, so they appear without copying.",
                                           Array.Empty<LegacyImportFile>(), 0));
            return;
        }

        // A .pfme bundle already converted to a .sellaren in SELLAREN's folder is left behind.
        var converted = pfmeBundles.Where(p => LegacyImportConverted.AlreadyConverted(p, targets.LayoutsDir)).ToArray();
        // Drops the already-converted bundles, ignoring case as the paths were compared.
        pfmeBundles = pfmeBundles.Except(converted, StringComparer.OrdinalIgnoreCase).ToArray();

        string leftBehind = converted.Length == 0 ? ""
            : $" {converted.Length} already {(converted.Length == 1 ? "stands" : "stand")} in SELLAREN's folder as a .sellaren and {(converted.Length == 1 ? "is" : "are")} left behind: "
              + string.Join(", ", converted.Select(Path.GetFileName)) + ".";

        var originFolders = Below(layoutsDir, "profiles");
        // Distinct drops bundles that a recursive listing also finds under "profiles", so no file
        // is offered twice.
        var allFiles = efmeBundles.Concat(pfmeBundles).Concat(sellarenBundles).Concat(originFolders).Distinct(StringComparer.OrdinalIgnoreCase);

        var files = allFiles
            .Select(source => new LegacyImportFile(source, Path.Combine(targets.LayoutsDir, Path.GetRelativePath(layoutsDir, source)), null))
            .ToArray();

        // Layout files carry no machine, so each one is its own set and an existing target is
        // simply skipped at copy time.
        int leftAlone = files.Count(f => File.Exists(f.Target));

        var copyReading = $"{reading}. Copied as they are into {targets.LayoutsDir}: none is converted; "
                  + "each opens in place and saves as .sellaren beside itself."
                  + $"{archived}{leftBehind}";

        items.Add(new LegacyImportItem(origin, LegacyImportKind.Layouts, title,
                                       copyReading + (leftAlone > 0
                                           ? $" SELLAREN already has {leftAlone} of these files, which are left as they are."
                                           : "") + note,
                                       files, leftAlone)
        {
            AlreadyConverted = converted.Select(path => Path.GetFileName(path)).ToArray()
        });
    }

    private static string[] Bundles(string layoutsDir, string pattern, SearchOption depth) =>
        Enumerate(layoutsDir, pattern, depth).Where(path => !InHiddenFolder(layoutsDir, path)).ToArray();

    // Any folder segment the library treats as archived or blocked, read from the bundle's own directory.
    private static bool InHiddenFolder(string layoutsDir, string path) =>
        LibraryPaths.Segments(layoutsDir, Path.GetDirectoryName(path) ?? layoutsDir)
            .Any(LibraryPaths.IsArchiveSegment);

    // EFME's battery files: battery-named images with their companions, and the DIP overrides.
    private static bool IsEfmeBatteryFile(string name) =>
        (name.StartsWith("battery", StringComparison.OrdinalIgnoreCase) && !name.Contains(".scratch-", StringComparison.OrdinalIgnoreCase)
         && (name.EndsWith(".nvram", StringComparison.OrdinalIgnoreCase)
             || name.EndsWith(".nvram.lifestats.json", StringComparison.OrdinalIgnoreCase)
             || name.EndsWith(".nvram.bak", StringComparison.OrdinalIgnoreCase)
             || name.EndsWith(".resume", StringComparison.OrdinalIgnoreCase)))
        || string.Equals(name, "dip-overrides.json", StringComparison.OrdinalIgnoreCase);

    /// <summary>A file in PFME's data root that belongs to a machine.</summary>
    private static bool IsPfmeBatteryFile(string name) => PfmeMachine(name) != null;

    /// <summary>
    /// "battery-foo.nvram.bak" gives "battery-foo", the same machine as "battery-foo.nvram".
    /// dip-overrides.json gets no machine, so it is copied or skipped on its own.
    /// </summary>
    private static string EfmeMachine(string name) =>
        name.StartsWith("battery", StringComparison.OrdinalIgnoreCase)
            ? EfmeBatterySuffixes.FirstOrDefault(candidate => name.EndsWith(candidate, StringComparison.OrdinalIgnoreCase)) is { } suffix
                ? name[..^suffix.Length]
                : null
            : null;

    /// <summary>
    /// The machine a PFME file belongs to, as <c>battery-{game}</c>: the root files map to the
    /// unscoped battery, and a trailing station number (<c>-b1</c>) is dropped from the game's name.
    /// </summary>
    private static string PfmeMachine(string name)
    {
        if (PfmeUnscopedFiles.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            return PfmeUnscopedMachine;
        }

        string stem = null;
        if (name.StartsWith("battery-", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var suffix in PfmeBatterySuffixes)
            {
                if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    stem = name[("battery-".Length)..^suffix.Length];
                    break;
                }
            }
        }
        else if (name.StartsWith("machine-", StringComparison.OrdinalIgnoreCase)
                 && name.EndsWith(".state", StringComparison.OrdinalIgnoreCase))
        {
            stem = name[("machine-".Length)..^".state".Length];
        }

        // A bare "battery-.nvram" leaves an empty stem and belongs to no machine.
        if (string.IsNullOrEmpty(stem))
        {
            return null;
        }

        // The pattern is anchored at the end, so only one trailing station number is dropped:
        // "battery-game-b1.e2rom" and "machine-game-B2.state" both give "battery-game". Every
        // station of a game therefore lands in one set, and one existing station file in SELLAREN
        // holds back the whole set.
        var id = StationSuffix().Match(stem);
        return "battery-" + (id.Success ? stem[..id.Index] : stem);
    }

    [GeneratedRegex("-b\\d+$", RegexOptions.IgnoreCase)]
    private static partial Regex StationSuffix();

    private static bool HasPacDriveMapping(string settingsPath)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
            // True only when "pacDrive" is an object whose "enabled" is the literal true. Property
            // names are matched ignoring case.
            if (document.RootElement.EnumerateObject()
                    .FirstOrDefault(p => string.Equals(p.Name, "pacDrive", StringComparison.OrdinalIgnoreCase)) is { Value.ValueKind: JsonValueKind.Object } mapping
                && mapping.Value.EnumerateObject()
                    .FirstOrDefault(p => string.Equals(p.Name, "enabled", StringComparison.OrdinalIgnoreCase)) is { Value.ValueKind: JsonValueKind.True })
            {
                return true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable: read as no mapping.
        }
        return false;
    }

    private static IEnumerable<string> TopLevel(string dir, Func<string, bool> keep) =>
        Enumerate(dir, "*", SearchOption.TopDirectoryOnly).Where(path => keep(Path.GetFileName(path)));

    // Lock files are left out.
    private static IEnumerable<string> Below(string root, string subfolder)
    {
        var dir = Path.Combine(root, subfolder);
        return Directory.Exists(dir)
            ? Enumerate(dir, "*", SearchOption.AllDirectories)
                .Where(p => !p.EndsWith(".lock", StringComparison.OrdinalIgnoreCase))
            : Enumerable.Empty<string>();
    }

    // Unreadable folders are skipped rather than fatal.
    private static IEnumerable<string> Enumerate(string dir, string pattern, SearchOption depth)
    {
        try
        {
            // The listing is materialised inside the try so that errors raised during lazy
            // enumeration are caught here too. Sorting keeps the offered order stable between
            // runs.
            return Directory.EnumerateFiles(dir, pattern, depth).OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                            .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    private static string Plural(int count) => count == 1 ? "" : "s";

    /// <summary>
    /// A null on either side is never the same path, so an absent EFME layouts folder never hides
    /// PFME's.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        a != null && b != null && string.Equals(Normalise(a), Normalise(b), StringComparison.OrdinalIgnoreCase);

    // True when the path is the root itself or lies anywhere below it.
    internal static bool IsInside(string path, string root)
    {
        var child = Normalise(path);
        var parent = Normalise(root);
        // The separator after the parent stops a sibling such as "Data2" from counting as inside
        // "Data". Normalising first makes a trailing separator and a relative path compare equal.
        return string.Equals(child, parent, StringComparison.OrdinalIgnoreCase)
            || child.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalise(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
