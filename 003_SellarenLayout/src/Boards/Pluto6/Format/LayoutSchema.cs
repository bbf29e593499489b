using System.Text.Json;
using System.Text.Json.Nodes;
using Sellaren.Core.Boards.Pluto6.Content;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>Manifest load: the container format (JSON read with <see cref="LayoutJson.Options"/>).</summary>
public static class LayoutSchema
{
    /// <summary>Feature-keyword registry for this runtime. A layout's requiredFeatures names keywords the
    /// runtime must implement; a manifest requiring unknown keywords is refused
    /// (<see cref="UnsupportedFeatureException"/>).</summary>
    public static readonly IReadOnlySet<string> SupportedFeatures = new HashSet<string>(StringComparer.Ordinal)
    {
        "imageBackedControls",
        "payoutChute",
        "winPlan",
        "multiBoardCabinet",
        "videoDisplay",
        "plugFitment",
        "glassOverlay",
        "moneyReadout",
        "moneyButtons",
        "gameConfiguration",
        "muxLedDisplay",
        "blendedLamps",
        "mergedLamps",
        "flatLamps",
        "horizontalReels",
        "discReels",
        "lampMatrixAddresses",
        "handEnteredReelStrips",
        "reelBandPictures",
        "reelBandStart",
        "outputLineAddresses",
        "pictureBlendedLamps",
        "reelRowLampGrids",
    };

    /// <summary>The registered migrations, keyed by the version they upgrade from. Empty: there is no
    /// version before v1.</summary>
    private static readonly Dictionary<int, Func<JsonObject, JsonObject>> Migrations = new();

    /// <summary>Parses and validates a layout manifest with no content hotfixes.</summary>
    /// <exception cref="JsonException">The document is not a well-formed layout.</exception>
    /// <exception cref="UnsupportedSchemaVersionException">Declared by a newer runtime.</exception>
    /// <exception cref="UnsupportedFeatureException">Requires a keyword this runtime lacks.</exception>
    public static LayoutManifest Deserialize(string json) => Deserialize(json, out _);

    /// <summary>As <see cref="Deserialize(string)"/>, and reports the outcome of the hotfix step.</summary>
    public static LayoutManifest Deserialize(string json, out ContentHotfixResult hotfix)
        => Deserialize(json, ContentHotfixTable.Empty, out hotfix);

    /// <summary>Parses a layout while applying <paramref name="hotfixes"/> to it before feature checks and
    /// binding.</summary>
    public static LayoutManifest Deserialize(string json, ContentHotfixTable hotfixes, out ContentHotfixResult hotfix)
    {
        ArgumentNullException.ThrowIfNull(hotfixes);

        // JsonNode.Parse returns null for the literal null and throws JsonException on malformed
        // text.
        JsonNode parsed = JsonNode.Parse(json)
                          ?? throw new JsonException("The layout manifest parsed to null.");
        JsonObject root = parsed as JsonObject
                          ?? throw new JsonException("The layout manifest's root is not a JSON object.");

        int version = ReadVersion(root);
        // A newer version is refused before migrations or hotfixes touch the document. An older
        // one, such as 0, goes on to MigrateUp and throws InvalidOperationException there, since
        // no migration is registered.
        if (version > LayoutManifest.CurrentSchemaVersion)
        {
            throw new UnsupportedSchemaVersionException(version, LayoutManifest.CurrentSchemaVersion);
        }

        // At version 1 the loop does not run and root comes back unchanged.
        root = MigrateUp(root, version, LayoutManifest.CurrentSchemaVersion, Migrations);

        // Runs after migration, so hotfixes see the current shape, and before the feature check,
        // so a hotfix can change requiredFeatures. A missing or null id is passed as null.
        hotfix = hotfixes.Apply(
            root,
            ContentHotfixKind.MaintainedLayout,
            root.TryGetPropertyValue("id", out JsonNode? id) ? id?.GetValue<string>() : null);
        // Checked on the JSON before binding, so an unknown keyword surfaces as
        // UnsupportedFeatureException rather than as a binding error.
        RequireDeclaredFeatures(root);
        return root.Deserialize<LayoutManifest>(LayoutJson.Options)
               ?? throw new JsonException("The layout manifest deserialised to null.");
    }

    /// <summary>Applies the registered migrations one version at a time until <paramref name="toVersion"/>,
    /// stamping each step's version into the document.</summary>
    internal static JsonObject MigrateUp(JsonObject root, int fromVersion, int toVersion,
        IReadOnlyDictionary<int, Func<JsonObject, JsonObject>> migrations)
    {
        while (fromVersion < toVersion)
        {
            if (!migrations.TryGetValue(fromVersion, out Func<JsonObject, JsonObject>? migrate))
            {
                throw new InvalidOperationException($"No migration is registered from layout schema version {fromVersion}.");
            }

            root = migrate(root);
            fromVersion++;
            // The version is stamped here, so a migration need not set it itself: going from 1 to
            // 3 writes 2, then 3.
            root["schemaVersion"] = fromVersion;
        }

        return root;
    }

    private static void RequireDeclaredFeatures(JsonObject root) =>
        RequireDeclaredFeatures(root, SupportedFeatures);

    /// <exception cref="JsonException">A requiredFeatures entry is null.</exception>
    internal static void RequireDeclaredFeatures(JsonObject root, IReadOnlySet<string> supported)
    {
        // Absent, null, non-array or empty declarations skip the check; a non-array value is left
        // for deserialisation to judge.
        if (!root.TryGetPropertyValue("requiredFeatures", out JsonNode? node) || node is not JsonArray {Count: > 0} declared)
        {
            return;
        }

        // Collects every unknown keyword so the exception lists all of them, not just the first; a
        // repeated keyword is listed each time it appears.
        List<string>? missing = null;
        foreach (JsonNode? entry in declared)
        {
            string keyword = entry?.GetValue<string>()
                             ?? throw new JsonException("Every requiredFeatures entry must be a string.");
            // Ordinal match, so "WinPlan" is refused where "winPlan" is accepted.
            if (!supported.Contains(keyword))
            {
                (missing ??= new List<string>()).Add(keyword);
            }
        }

        if (missing is not null)
        {
            throw new UnsupportedFeatureException(missing);
        }
    }

    /// <summary>An absent or null declaration reads as version 1; a non-integer value throws.</summary>
    private static int ReadVersion(JsonObject root) =>
        root.TryGetPropertyValue("schemaVersion", out JsonNode? node) && node is not null
            ? node.GetValue<int>()
            : 1;  // absent ⇒ v1
}
