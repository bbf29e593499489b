using System.Text.Json.Nodes;

namespace Sellaren.WinUI.Migration;

/// <summary>
/// Maps PFME's own setup file, one setting at a time, onto this application's settings: carried keys, docked panel
/// widths, the visual effects switch, skins, logging and the PacDrive outputs. Whatever has no home here is reported
/// back as a readable line.
/// </summary>
internal static class LegacyImportPfmeSettings
{
    /// <summary>
    /// The prefix each board channel name carries in this application's logging settings.
    /// </summary>
    public const string LogChannelPrefix = "pluto6:";

    /// <summary>PFME's PacDrive output names mapped to this application's lamp names.</summary>
    internal static IReadOnlyDictionary<string, string> PacDriveLampTable => PacDriveLamps;

    /// <summary>
    /// Runs PFME's setup file through the settings this application still has and returns the mapped settings.
    /// Settings that are not carried are added to <paramref name="notCarried"/> as readable lines.
    /// </summary>
    /// <param name="pfme">PFME's file, its names in PFME's spelling.</param>
    /// <param name="current">This application's current settings.</param>
    /// <param name="pfmeDataDir">PFME's data folder, so a log folder inside it is not carried.</param>
    /// <param name="notCarried">Each setting PFME had that is not carried, in file order.</param>
    public static JsonObject Map(JsonObject pfme, JsonObject current, string? pfmeDataDir, List<string> notCarried)
    {
        JsonObject mapped = [];
        // Fields are visited in file order, so the not-carried lines follow the file. Table
        // lookups ignore case.
        foreach (KeyValuePair<string, JsonNode?> field in pfme)
        {
            if (Carried.TryGetValue(field.Key, out string? ours))
            {
                // DeepClone is required because a JsonNode can belong to only one parent, and
                // adding PFME's own node to the mapped object would throw. A null value is written
                // as a JSON null.
                Put(mapped, ours, field.Value?.DeepClone());
            }
            else if (DockWidths.TryGetValue(field.Key, out string? dock))
            {
                // Widths that are not integers, or are zero or less, are dropped without a report.
                if (field.Value is JsonValue width && width.TryGetValue<int>(out int pixels) && pixels > 0)
                {
                    Put(mapped, dock, pixels);
                }
            }
            else if (field.Key.Equals("visualEffects", StringComparison.OrdinalIgnoreCase))
            {
                // PFME's on/off switch: off becomes the "off" quality level; on leaves the default in place.
                if (field.Value is JsonValue switched
                    && switched.TryGetValue<bool>(out bool effects) && !effects)
                {
                    Put(mapped, "visualEffectsQuality", "off");
                }
            }
            else if (field.Key.Equals("activeSkins", StringComparison.OrdinalIgnoreCase))
            {
                // PFME's skin choices are carried whole when there are any.
                if (field.Value is JsonObject skins && skins.Count > 0)
                {
                    // An empty or non-object skins value is skipped, so the current skins stay.
                    Put(mapped, "activeSkins", skins.DeepClone());
                }
            }
            else if (field.Key.Equals("logging", StringComparison.OrdinalIgnoreCase))
            {
                // A logging value that is not an object is ignored without a report.
                MapLogging(field.Value as JsonObject, current, pfmeDataDir, mapped, notCarried);
            }
            else if (field.Key.Equals("pacDrive", StringComparison.OrdinalIgnoreCase))
            {
                MapPacDrive(field.Value as JsonObject, mapped, notCarried);
            }
            else if (NoHome.TryGetValue(field.Key, out string? why))
            {
                // These settings are reported with a reason the user can act on, rather than by
                // their key.
                notCarried.Add(why);
            }
            else if (!NotPreferences.Contains(field.Key))
            {
                notCarried.Add($"the setting \"{field.Key}\"");
            }
        }
        return mapped;
    }

    private static void MapLogging(
        JsonObject? logging,
        JsonObject current,
        string? pfmeDataDir,
        JsonObject mapped,
        List<string> notCarried)
    {
        if (logging is null)
        {
            return;
        }
        List<string> channels = [];
        foreach (KeyValuePair<string, JsonNode?> field in logging)
        {
            if (LogChannels.TryGetValue(field.Key, out string? ours))
            {
                // A channel that is off, or not a boolean, is neither carried nor reported.
                if (field.Value is JsonValue switched && switched.TryGetValue<bool>(out bool on) && on)
                {
                    channels.Add(LogChannelPrefix + ours);
                }
            }
            else if (field.Key.Equals("retentionDays", StringComparison.OrdinalIgnoreCase))
            {
                // The value is copied as it stands, whatever its JSON type, null included.
                Put(mapped, "logging.retentionDays", field.Value?.DeepClone());
            }
            else if (field.Key.Equals("directory", StringComparison.OrdinalIgnoreCase))
            {
                if (field.Value is JsonValue folder && folder.TryGetValue<string>(out string? path) && !string.IsNullOrWhiteSpace(path))
                {
                    // A log folder inside PFME's data folder is reported instead of carried.
                    // Without a known data folder, any non-blank path is carried.
                    if (pfmeDataDir is not null && LegacyImporter.IsInside(path, pfmeDataDir))
                    {
                        notCarried.Add("the log folder, which was inside PFME's own data folder (SELLAREN logs into its own)");
                    }
                    else
                    {
                        Put(mapped, "logging.directory", path);
                    }
                }
            }
            else
            {
                notCarried.Add($"the logging setting \"{field.Key}\"");
            }
        }
        // With no channel switched on, boardChannels is not written at all, so the current list
        // stays untouched rather than being emptied.
        if (channels.Count == 0)
        {
            return;
        }
        JsonArray merged = [];
        HashSet<string> named = new(StringComparer.OrdinalIgnoreCase);
        // The current board channels come first, then PFME's, with duplicates dropped
        // case-insensitively so order and earlier spellings are kept. For example, current
        // ["pluto6:Game"] plus PFME's game and reels switches gives ["pluto6:Game",
        // "pluto6:Reels"]. Non-string entries in the current list are dropped from the merged
        // result.
        if (current["logging"] is JsonObject existingLogging
            && existingLogging["boardChannels"] is JsonArray kept)
        {
            foreach (JsonNode? channel in kept)
            {
                if (channel is JsonValue text
                    && text.TryGetValue<string>(out string? name)
                    && named.Add(name))
                {
                    merged.Add(name);
                }
            }
        }
        foreach (string name in channels)
        {
            if (named.Add(name))
            {
                merged.Add(name);
            }
        }
        Put(mapped, "logging.boardChannels", merged);
    }

    private static void MapPacDrive(JsonObject? pacDrive, JsonObject mapped, List<string> notCarried)
    {
        // A missing, non-boolean or false "enabled" writes nothing and reports nothing, so the
        // current PacDrive settings stay as they are.
        if (pacDrive is null
            || pacDrive["enabled"] is not JsonValue enabled
            || !enabled.TryGetValue<bool>(out bool on)
            || !on)
        {
            return;
        }
        JsonArray slots = [];
        if (pacDrive["slots"] is JsonArray wired)
        {
            for (int index = 0; index < wired.Count; index++)
            {
                string name = wired[index] is JsonValue value && value.TryGetValue<string>(out string? text) ? text : "";
                // A blank or non-string entry becomes "none" for the same reason: slot positions
                // must match PFME's output order.
                if (string.IsNullOrWhiteSpace(name))
                {
                    slots.Add("none");
                }
                else if (PacDriveLamps.TryGetValue(name, out string? lamp))
                {
                    slots.Add(lamp);
                }
                else
                {
                    // An output with no lamp still takes a "none" slot so every later output keeps
                    // its position. The report counts from 1.
                    slots.Add("none");
                    string label = PacDriveLabels.TryGetValue(name, out string? known) ? known : name;
                    notCarried.Add($"PacDrive output {index + 1} ({label}), which SELLAREN has no lamp for");
                }
            }
        }
        // Enabled is written even when PFME had no slots array, in which case the slots become an
        // empty array.
        Put(mapped, "pacDrive.enabled", true);
        Put(mapped, "pacDrive.slots", slots);
    }

    /// <summary>
    /// A dotted path writes into nested objects, creating any that are missing. For example,
    /// "logging.retentionDays" sets mapped["logging"]["retentionDays"]. A non-object value already
    /// at an intermediate name is replaced by an object. This lets "logging.playStats" from the
    /// carried table and the logging section's own keys share one "logging" object.
    /// </summary>
    private static void Put(JsonObject root, string path, JsonNode? value)
    {
        string[] parts = path.Split('.');
        JsonObject node = root;
        for (int index = 0; index < parts.Length - 1; index++)
        {
            if (node[parts[index]] is not JsonObject child)
            {
                child = [];
                node[parts[index]] = child;
            }
            node = child;
        }
        node[parts[^1]] = value;
    }

    /// <summary>
    /// PFME's PacDrive output names, each mapped to this application's lamp name.
    /// </summary>
    private static readonly Dictionary<string, string> PacDriveLamps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["start"] = "start",
        ["autoplay"] = "autoStart",
        ["transfer"] = "collect",
        ["cancel"] = "cancel",
        ["hold-1"] = "hold1",
        ["hold-2"] = "hold2",
        ["hold-3"] = "hold3",
        ["nudge-1"] = "nudgesRemaining1",
        ["nudge-2"] = "nudgesRemaining2",
        ["nudge-3"] = "nudgesRemaining3",
        ["nudge-now"] = "nudgeNow",
        ["call-attendant"] = "callAttendant",
    };

    /// <summary>
    /// Readable labels for PacDrive outputs that have no lamp here, used when reporting them as not carried.
    /// </summary>
    private static readonly Dictionary<string, string> PacDriveLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["coin-mech"] = "Coin mech",
    };

    /// <summary>PFME's key to this application's setting key; a dotted key names a nested setting.</summary>
    private static readonly Dictionary<string, string> Carried = new(StringComparer.OrdinalIgnoreCase)
    {
        ["windowX"] = "windowX",
        ["windowY"] = "windowY",
        ["windowWidth"] = "windowWidth",
        ["windowHeight"] = "windowHeight",
        ["windowMaximised"] = "windowMaximized",
        ["keepCabinetAspectRatio"] = "keepAspectRatio",
        ["fitCanvasToContentOnSave"] = "autoFitCanvasOnSave",
        ["desktopMachineX"] = "desktopMachineX",
        ["desktopMachineY"] = "desktopMachineY",
        ["desktopMachineWidth"] = "desktopMachineWidth",
        ["desktopMachineHeight"] = "desktopMachineHeight",
        ["showToolbar"] = "showToolbar",
        ["showStatsPanel"] = "showStatsPanel",
        ["alwaysOnTop"] = "alwaysOnTop",
        ["checkForUpdatesAutomatically"] = "checkForUpdatesAutomatically",
        ["usePublishedCorrections"] = "usePublishedCorrections",
        ["engineChoice"] = "engineChoice",
        ["engineChoiceConfigured"] = "engineChoiceConfigured",
        ["saveGameStateOnFinish"] = "saveGameStateOnFinish",
        ["snapToGuides"] = "snapToGuides",
        ["snapToGrid"] = "snapToGrid",
        ["soundOnAtLoad"] = "defaultSoundOn",
        ["volume"] = "masterVolume",
        ["playMachineSounds"] = "machineSounds",
        ["machineSoundsVolume"] = "machineSoundVolume",
        ["artworkDetail"] = "artworkDetail",
        ["frameRate"] = "frameRate",
        ["frameRateLimitDivider"] = "frameRateLimitDivider",
        ["lampBloom"] = "lampBloom",
        ["displayGlow"] = "segmentGlow",
        ["displayGlowStrength"] = "segmentGlowIntensity",
        ["glassReflection"] = "glassReflection",
        ["glassReflectionStrength"] = "glassIntensity",
        ["reelSettleBounce"] = "reelSettleBounce",
        ["reelSettleBounceAmount"] = "reelSettleBounceAmount",
        ["reelStopFirmness"] = "reelStopFirmness",
        ["stationOutlines"] = "stationOutlines",
        ["stationMarker"] = "stationMarker",
        ["arcadeColumns"] = "arcadeColumns",
        ["arcadeRows"] = "arcadeRows",
        ["arcadeAnchor"] = "arcadeAnchor",
        ["arcadeAutoplay"] = "arcadeStartGeorge",
        ["arcadeSound"] = "arcadeSound",
        ["arcadeIncludeStats"] = "arcadeIncludeStats",
        ["arcadeCloseLauncher"] = "arcadeCloseLauncher",
        ["arcadeMachines"] = "arcadeMachines",
        ["pauseAutoplayDuringTopFeature"] = "pauseAutoplayDuringTopFeature",
        ["stopAutoplayAfterGames"] = "stopAutoplayAfterGames",
        ["autoplayGameLimit"] = "autoplayGameLimit",
        ["stopAutoplayAtDrift"] = "stopGeorgeAtDrift",
        ["autoplayDriftLimitPounds"] = "georgeDriftStopPounds",
        ["collectBankOnlyAtZeroCredit"] = "collectBankOnlyAtZeroCredit",
        ["nudgeTrickMethod"] = "nudgeTrickMethod",
        ["autoplayOffBoards"] = "autoplayOffStations",
        ["logActivity"] = "logActivity",
        ["recordPlayStats"] = "logging.playStats",
        ["openRamDumpAfterExport"] = "openRamDumpAfterExport",
        ["showDeveloperTools"] = "showDeveloperTools",
        ["showDeveloperToolsConfigured"] = "showDeveloperToolsConfigured",
    };

    /// <summary>PFME's key for each docked panel's width to this application's; only positive widths are carried.</summary>
    private static readonly Dictionary<string, string> DockWidths = new(StringComparer.OrdinalIgnoreCase)
    {
        ["leftDockWidth"] = "leftDockWidth",
        ["rightDockWidth"] = "rightDockWidth",
        ["statsDockWidth"] = "statsPanelWidth",
    };

    /// <summary>A setting PFME had with no home here, in words the list of what was not carried can say.</summary>
    private static readonly Dictionary<string, string> NoHome = new(StringComparer.OrdinalIgnoreCase)
    {
        ["showSidePanel"] = "the side panel switch (SELLAREN's side panel is a window of its own: open it from View > Side Panel)",
        ["lampBloomStrength"] = "the lamp bloom strength (SELLAREN measures bloom strength differently; set it again in SELLAREN's Settings)",
        ["recentRoms"] = "the recent files list (it names PFME's own copies, not the ones copied into SELLAREN; SELLAREN's list fills as you open them)",
    };

    /// <summary>Keys in PFME's file that are not preferences and are skipped without a report.</summary>
    private static readonly HashSet<string> NotPreferences = new(StringComparer.OrdinalIgnoreCase)
    {
        "layoutsFolder",
        "lastUpdateCheckUtc",
    };

    /// <summary>PFME's per channel logging switch to the channel name this application uses.</summary>
    private static readonly Dictionary<string, string> LogChannels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["autoplay"] = "Autoplay",
        ["game"] = "Game",
        ["sound"] = "Sound",
        ["ccTalk"] = "CcTalk",
        ["reels"] = "Reels",
        ["errors"] = "Errors",
    };
}
