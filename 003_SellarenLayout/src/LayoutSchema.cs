using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sellaren.Layout;

/// <summary>
/// <para>Reads a <see cref="LayoutManifest"/> and knows the closed feature vocabulary
/// this library build acknowledges. Versions without a registered migration are rejected
/// so nothing silently defaults a missing field.</para>
/// </summary>
public static class LayoutSchema
{
    /// <summary>
    /// <para>Feature tokens this library build acknowledges. Authoring software
    /// injects tokens of its own, so the set is an acknowledgement list rather than an
    /// enum. A manifest declaring a token outside this set is refused rather than loaded
    /// with the behaviour guessed wrongly.</para>
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedFeatures = new HashSet<string>(StringComparer.Ordinal)
    {
        "multiNode",
        "skins",
        "payoutChute",
        "latchedButton",
        "positionLabelReel",
        "romVariants",
        "oxoStandaloneLiveBoard",
        "alphaDisplay",
        "lampSegmentDisplay",
        "videoScreen",
        "moneyReadout",
        "prizeCard",
        "meter",
        "embeddedContent",
        "cabinetDevices",
        "flatLamps",
        "horizontalReels",
        "discReels",
        "dotMatrixDisplay",
        "dotAlphaDisplay",
        "dotGridDisplay",
        "invertedControls",
        "switchesOnAtPowerOn",
        "pictureBlendedLamps",
        "reelRowLampGrids",
        "ledNumbers",
    };

    /// <summary>
    /// No steps are registered. A version-1 document passes through MigrateUp unchanged, and any
    /// version below 1 makes it throw.
    /// </summary>
    private static readonly Dictionary<int, Func<JsonObject, JsonObject>> Migrations = new();

    /// <summary>
    /// <para>Reads the JSON into a <see cref="LayoutManifest"/>.</para>
    /// </summary>
    /// <param name="json">JSON text of a layout manifest.</param>
    /// <exception cref="UnsupportedSchemaVersionException">The schema version isn't deserializable by
    /// this build of the library.</exception>
    /// <exception cref="UnsupportedFeatureException">The manifest declares a feature token this build
    /// doesn't acknowledge.</exception>
    /// <exception cref="JsonException">The JSON is malformed or doesn't shape-match the
    /// expected schema.</exception>
    public static LayoutManifest Deserialize(string json)
    {
        // A JsonNode tree keeps unknown fields in place for version handling. Unknown
        // capabilities are refused separately from unknown data fields.
        var root = JsonNode.Parse(json) ?? throw new InvalidOperationException("Layout manifest parsed to null.");
        // An array or scalar root is refused here, before any version or feature handling.
        if (root is not JsonObject rootObject)
            throw new JsonException("Layout manifest root is not a JSON object.");

        int version = ReadVersion(rootObject);
        // A newer version is refused before migration, because no step can bring it down to 1.
        if (version > 1)
            throw new UnsupportedSchemaVersionException(version, 1);
        var migrated = MigrateUp(rootObject, version, 1, Migrations);
        // Features are checked on the migrated tree, so a migration step can add or rename tokens
        // before they are judged.
        RequireDeclaredFeatures(migrated);
        return migrated.Deserialize<LayoutManifest>(LayoutJson.Options)
            ?? throw new InvalidOperationException("Layout manifest deserialised to null.");
    }

    /// <summary>
    /// <para>Applies registered one-step migrations up from <paramref name="fromVersion"/> to
    /// <paramref name="toVersion"/>, stamping the new version into the tree after each step.</para>
    /// </summary>
    internal static JsonObject MigrateUp(JsonObject root, int fromVersion, int toVersion, IReadOnlyDictionary<int, Func<JsonObject, JsonObject>> migrations)
    {
        while (fromVersion < toVersion)
        {
            // Steps are keyed by their source version. A gap in the chain throws instead of
            // skipping a version.
            if (!migrations.TryGetValue(fromVersion, out var step))
                throw new InvalidOperationException($"No migration registered from layout schema version {fromVersion}.");
            root = step(root);
            fromVersion++;
            // The version is stamped after every step, so a step never has to set schemaVersion
            // itself.
            root["schemaVersion"] = fromVersion;
        }
        return root;
    }

    private static void RequireDeclaredFeatures(JsonObject root)
    {
        // An absent or empty requiredFeatures list requires nothing.
        if (!root.TryGetPropertyValue("requiredFeatures", out var node) || node is not JsonArray array || array.Count == 0)
            return;

        // Every unknown token is collected before throwing, so the exception names them all and
        // not just the first.
        List<string>? missing = null;
        foreach (var entry in array)
        {
            // A null entry throws here, and a non-string value makes GetValue throw.
            var token = entry?.GetValue<string>()
                ?? throw new JsonException("requiredFeatures entries must be strings.");
            // The comparison is ordinal, so a token must match in case exactly.
            if (!SupportedFeatures.Contains(token))
                (missing ??= []).Add(token);
        }
        if (missing is not null)
            throw new UnsupportedFeatureException(missing);
    }

    private static int ReadVersion(JsonObject root)
    {
        // Missing schemaVersion reads as 1 for compatibility with manifests
        // authored before the field existed.
        if (!root.TryGetPropertyValue("schemaVersion", out var node) || node is null)
            return 1;
        // An explicit null also reads as 1. A value that is not an integer throws here instead of
        // defaulting.
        return node.GetValue<int>();
    }
}
