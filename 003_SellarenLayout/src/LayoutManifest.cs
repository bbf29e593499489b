/*
 * Describes a saved cabinet layout (board, canvas, ROMs, elements, skins, nodes, devices) as an
 * immutable record that System.Text.Json reads and writes. Most optional scalars are nullable and
 * marked WhenWritingNull, so a value left unset stays out of the output. Several collections are
 * split into two properties over one private field. The JsonIgnore'd public property always
 * returns a non-null list. The hidden "ForJson" twin is what the serializer binds to, and it
 * exposes the raw field, which is null whenever the list is empty.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout;

public sealed record LayoutManifest
{
    public const int CurrentSchemaVersion = 1;
    public const string DefaultBoard = "electrocoin";

    /// <summary>
    /// If the JSON has no schemaVersion, the initializer leaves it at CurrentSchemaVersion.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    private readonly string _board = DefaultBoard;
    public string Board
    {
        get => _board;
        // Null, empty or whitespace input falls back to DefaultBoard. For example, a board value
        // of " " reads back as "electrocoin". Leaving the property out keeps the field
        // initializer's DefaultBoard.
        init => _board = string.IsNullOrWhiteSpace(value) ? DefaultBoard : value;
    }
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = "Untitled";
    public string Generator { get; init; }
    public Cabinet Cabinet { get; init; } = default;
    /// <summary>
    /// Nullable with WhenWritingNull, so "not specified" (null) stays distinct from an explicit
    /// false or zero and is left out on write.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImageButtonFit? ImageButtonFit { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? FitsCanvas { get; init; }

    /// <summary>
    /// The nullable byte is converted through HexByteJsonConverter instead of the serializer's
    /// default number handling.
    /// </summary>
    [JsonConverter(typeof(HexByteJsonConverter))]
    public byte? DipSwitches { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PercentLinkIndex { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ReportSelectedPercentage { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? IntendedPercent { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RegressSpins { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<uint>? RegressSeeds { get; init; }

    public double CanvasWidth { get; init; }
    public double CanvasHeight { get; init; }
    public string BackgroundColour { get; init; }

    /// <summary>
    /// WhenWritingDefault skips the property while it holds the enum's default value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public WinLineStyle WinLineStyle { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? WinLineThickness { get; init; }

    [JsonIgnore]
    public IReadOnlyList<IReadOnlyList<string>> Groups { get => _groups ?? Array.Empty<IReadOnlyList<string>>(); init => _groups = value is { Count: > 0 } ? value : null; }
    private readonly IReadOnlyList<IReadOnlyList<string>>? _groups;
    /// <summary>
    /// JsonInclude and the "groups" name bind serialization to this property.
    /// EditorBrowsable(Never) keeps it out of IntelliSense so callers use Groups.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("groups"), System.Text.Json.Serialization.JsonInclude, EditorBrowsable(EditorBrowsableState.Never)]
    public IReadOnlyList<IReadOnlyList<string>>? GroupsForJson { get => _groups; init => _groups = value is { Count: > 0 } ? value : null; }

    public IReadOnlyList<RomBinding> Roms { get; init; } = Array.Empty<RomBinding>();
    public IReadOnlyDictionary<int, string> ReelTheme { get; init; } = new Dictionary<int, string>();

    public IReadOnlyList<LayoutElement> Elements { get; init; } = Array.Empty<LayoutElement>();

    public IReadOnlyList<LayoutSkin> Skins { get; init; } = Array.Empty<LayoutSkin>();
    public string? DefaultSkinId { get; init; }

    [JsonIgnore]
    public IReadOnlyList<LayoutRomVariant> RomVariants { get => _romVariants ?? Array.Empty<LayoutRomVariant>(); init => _romVariants = value is { Count: > 0 } ? value : null; }
    private readonly IReadOnlyList<LayoutRomVariant>? _romVariants;
    [System.Text.Json.Serialization.JsonPropertyName("romVariants"), System.Text.Json.Serialization.JsonInclude, EditorBrowsable(EditorBrowsableState.Never)]
    public IReadOnlyList<LayoutRomVariant>? RomVariantsForJson { get => _romVariants; init => _romVariants = value is { Count: > 0 } ? value : null; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DefaultRomVariantId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SelectedRomVariantId { get; init; }

    [JsonIgnore]
    public IReadOnlyList<LayoutNode> Nodes { get => _nodes ?? Array.Empty<LayoutNode>(); init => _nodes = value is { Count: > 0 } ? value : null; }
    private readonly IReadOnlyList<LayoutNode>? _nodes;
    [System.Text.Json.Serialization.JsonPropertyName("nodes"), System.Text.Json.Serialization.JsonInclude, EditorBrowsable(EditorBrowsableState.Never)]
    public IReadOnlyList<LayoutNode>? NodesForJson { get => _nodes; init => _nodes = value is { Count: > 0 } ? value : null; }

    [JsonIgnore]
    public IReadOnlyList<DeviceFitment> Devices { get => _devices ?? Array.Empty<DeviceFitment>(); }
    private readonly IReadOnlyList<DeviceFitment>? _devices;
    [System.Text.Json.Serialization.JsonPropertyName("devices"), System.Text.Json.Serialization.JsonInclude, EditorBrowsable(EditorBrowsableState.Never)]
    public IReadOnlyList<DeviceFitment>? DevicesForJson { get => _devices; init => _devices = value; }

    [JsonIgnore]
    public IReadOnlyList<string> RequiredFeatures { get => _requiredFeatures ?? Array.Empty<string>(); init => _requiredFeatures = value is { Count: > 0 } ? value : null; }
    private readonly IReadOnlyList<string>? _requiredFeatures;
    [System.Text.Json.Serialization.JsonPropertyName("requiredFeatures"), System.Text.Json.Serialization.JsonInclude, EditorBrowsable(EditorBrowsableState.Never)]
    public IReadOnlyList<string>? RequiredFeaturesForJson { get => _requiredFeatures; init => _requiredFeatures = value is { Count: > 0 } ? value : null; }

    public bool UsesDefaultBatteryFile { get; init; }

    /// <summary>
    /// JSON properties that match no member are collected here on read and written back out on
    /// serialization, so unrecognised fields survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement> ExtensionData { get; init; }
}
