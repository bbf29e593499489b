using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>The manifest of a hardware layout: which EPROM regions feed which boards, and the controls
/// and window of the virtual cabinet.</summary>
public sealed record LayoutManifest
{
    /// <summary>The only schema version this codebase reads and writes.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>The pay-line stroke used when the layout declares none.</summary>
    public const double DefaultWinLineThickness = 3.0;

    /// <summary>The slimmest supported pay-line stroke.</summary>
    public const double MinimumWinLineThickness = 0.5;

    /// <summary>The heaviest supported pay-line stroke.</summary>
    public const double MaximumWinLineThickness = 60.0;

    /// <summary>
    /// One shared read-only empty map, so ReelTheme never returns null and callers cannot add to
    /// it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyReelTheme =
        new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));

    /// <summary>The only schema version this codebase reads and writes.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>Stable identifier, unique within the layout file tree.</summary>
    public string Id { get; init; } = "";

    /// <summary>Name for the title bar/picker.</summary>
    public string Name { get; init; } = "Untitled";

    /// <summary>Producer of the document.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Generator { get; init; }

    /// <summary>Virtual cabinet pixels.</summary>
    public double CanvasWidth { get; init; }

    /// <summary>As <see cref="CanvasWidth"/>.</summary>
    public double CanvasHeight { get; init; }

    /// <summary>".NET named-color string for the cabinet face behind the controls."</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BackgroundColour { get; init; }

    /// <summary>How a pay line's cumulative payout is presented.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public WinLineStyle WinLineStyle { get; init; }

    /// <summary>Pay-line stroke weight, clamped to the supported range; a non-finite value is stored as
    /// absent, and absent means <see cref="DefaultWinLineThickness"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? WinLineThickness
    {
        get => _winLineThickness;
        // Normalised on every init, deserialisation included: 0.2 is stored as 0.5, 100 as 60, and
        // NaN or infinity as null, which then reads back as 3.0.
        init => _winLineThickness = value is double t && double.IsFinite(t)
            ? Math.Clamp(t, MinimumWinLineThickness, MaximumWinLineThickness)
            : null;
    }

    /// <summary>
    /// The field backs the property so that the init accessor can normalise the value; an
    /// auto-property would store it raw.
    /// </summary>
    private readonly double? _winLineThickness;

    /// <summary>The fields behind the optional lists, null when nothing was declared.</summary>
    private readonly IReadOnlyDictionary<string, string>? _reelTheme;
    private readonly IReadOnlyList<CabinetSkin>? _skins;
    private readonly IReadOnlyList<IReadOnlyList<string>>? _groups;
    private readonly IReadOnlyList<string>? _requiredFeatures;

    /// <summary>The supported pay-line stroke for the renderer to draw (<see cref="DefaultWinLineThickness"/>
    /// when the layout declares none).</summary>
    [JsonIgnore]
    public double WinLineThicknessOrDefault => WinLineThickness ?? DefaultWinLineThickness;

    /// <summary>Bindings, in board order.</summary>
    public IReadOnlyList<RomBinding> Roms { get; init; } = Array.Empty<RomBinding>();

    /// <summary>Default CompactFlash path.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CompactFlashPath { get; init; }

    /// <summary>The ordered stack of drawing elements. A later element draws over an earlier one.</summary>
    public IReadOnlyList<LayoutElement> Elements { get; init; } = Array.Empty<LayoutElement>();

    /// <summary>Default pictures keyed by reel-theme kind; empty when nothing was declared.</summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, string> ReelTheme
    {
        get => _reelTheme ?? EmptyReelTheme;
        // An empty map is stored as null, so declaring an empty theme and declaring none give the
        // same state. This property and ReelThemeForJson share the field, and whichever
        // initialiser runs last wins.
        init => _reelTheme = value is { Count: > 0 } ? value : null;
    }

    /// <summary>Serialised form of <see cref="ReelTheme"/>: <c>null</c> when nothing was declared, so the
    /// <c>reelTheme</c> key is omitted.</summary>
    [JsonPropertyName("reelTheme")]
    [JsonInclude]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public IReadOnlyDictionary<string, string>? ReelThemeForJson
    {
        // Only this member is bound to JSON, since ReelTheme is ignored; it yields null rather
        // than an empty map when nothing was declared.
        get => _reelTheme;
        init => _reelTheme = value is { Count: > 0 } ? value : null;
    }

    /// <summary>Empty when nothing was declared. The serialised form models the same optionality: it
    /// omits the <c>skins</c> key rather than writing an empty array.</summary>
    [JsonIgnore]
    public IReadOnlyList<CabinetSkin> Skins
    {
        get => _skins ?? Array.Empty<CabinetSkin>();
        // Same rule as ReelTheme: an empty list is stored as null, in the field shared with
        // SkinsForJson.
        init => _skins = value is { Count: > 0 } ? value : null;
    }

    /// <summary>Serialised form of <see cref="Skins"/>: <c>null</c> when nothing was declared.</summary>
    [JsonPropertyName("skins")]
    [JsonInclude]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public IReadOnlyList<CabinetSkin>? SkinsForJson
    {
        get => _skins;
        init => _skins = value is { Count: > 0 } ? value : null;
    }

    /// <summary>Empty when nothing was declared: the serialised form omits the <c>groups</c> key rather than writing an empty array.</summary>
    [JsonIgnore]
    public IReadOnlyList<IReadOnlyList<string>> Groups
    {
        get => _groups ?? Array.Empty<IReadOnlyList<string>>();
        // Same rule as ReelTheme: an empty list is stored as null, in the field shared with
        // GroupsForJson.
        init => _groups = value is { Count: > 0 } ? value : null;
    }

    /// <summary>Serialised form of <see cref="Groups"/>: <c>null</c> when nothing was declared.</summary>
    [JsonPropertyName("groups")]
    [JsonInclude]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public IReadOnlyList<IReadOnlyList<string>>? GroupsForJson
    {
        get => _groups;
        init => _groups = value is { Count: > 0 } ? value : null;
    }

    /// <summary>Empty when nothing was declared. The serialised form models the same optionality: it
    /// omits the <c>requiredFeatures</c> key rather than writing an empty array.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> RequiredFeatures
    {
        get => _requiredFeatures ?? Array.Empty<string>();
        // Same rule as ReelTheme: an empty list is stored as null, in the field shared with
        // RequiredFeaturesForJson.
        init => _requiredFeatures = value is { Count: > 0 } ? value : null;
    }

    /// <summary>Serialised form of <see cref="RequiredFeatures"/>: <c>null</c> when nothing was declared.</summary>
    [JsonPropertyName("requiredFeatures")]
    [JsonInclude]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public IReadOnlyList<string>? RequiredFeaturesForJson
    {
        get => _requiredFeatures;
        init => _requiredFeatures = value is { Count: > 0 } ? value : null;
    }

    /// <summary>Top-level JSON keys this runtime does not recognise (v1 forward compat).</summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }

    /// <summary>The binding with the given role, or <see langword="null"/> if the layout has none.</summary>
    public RomBinding? Rom(RomRole role) => Roms.FirstOrDefault(binding => binding.Role == role);

    /// <summary>The binding that hosts execution: the master binding, else the first game board, else the
    /// lowest-numbered station board.</summary>
    public RomBinding? HostBoard()
        => Rom(RomRole.Master) ?? Rom(RomRole.Game) ?? Roms
            .Where(b => b.Role == RomRole.Station).OrderBy(b => b.Board).FirstOrDefault();

    /// <summary>Sets or clears one board's plug fitment, re-forming nothing else. An empty
    /// <paramref name="fitment"/> clears it. No-op when the board has no binding.</summary>
    public LayoutManifest WithBoardFitment(int board, PlugFitmentOverride? fitment)
    {
        // Resolved through BindingForBoard, so when several bindings share a position and one of
        // them is the host, the host binding is the one edited.
        RomBinding? target = BindingForBoard(board);
        if (target is null)
        {
            return this;
        }

        // An empty override is stored as null, so clearing a fitment and setting an empty one
        // leave the same state.
        if (fitment is not null && fitment.IsEmpty)
        {
            fitment = null;
        }

        // Builds a new array in the same order; this manifest's Roms is left as it was.
        return this with
        {
            Roms = Roms.Select(binding => binding != target ? binding : binding with { Fitment = fitment }).ToArray(),
        };
    }

    /// <summary>One board's doors, in declared order; empty when the board declares none or has no binding.</summary>
    public IReadOnlyList<CabinetDoor> BoardDoors(int board) => BindingForBoard(board)?.Doors ?? Array.Empty<CabinetDoor>();

    /// <summary>Stores one board's door map, re-forming nothing else; an empty map clears it. No-op when
    /// the board has no binding.</summary>
    public LayoutManifest WithBoardDoors(int board, IReadOnlyList<CabinetDoor> doors)
    {
        ArgumentNullException.ThrowIfNull(doors);
        RomBinding? target = BindingForBoard(board);
        if (target is null)
        {
            return this;
        }

        // Copied so later changes to the caller's list do not reach the manifest; an empty list is
        // stored as null, which clears the doors.
        CabinetDoor[]? stored = doors.Count == 0 ? null : doors.ToArray();
        return this with
        {
            Roms = Roms.Select(binding => binding != target ? binding : binding with { Doors = stored }).ToArray(),
        };
    }

    // The host board when it sits at the given position, else the first binding at that position.
    private RomBinding? BindingForBoard(int board)
    {
        // The host wins when it shares the position. If Roms lists a station at board 2 before the
        // master at board 2, board 2 resolves to the master.
        RomBinding? host = HostBoard();
        return host is not null && host.Board == board
            ? host
            : Roms.FirstOrDefault(binding => binding.Board == board);
    }
}
