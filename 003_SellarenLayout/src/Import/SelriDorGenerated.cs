/*
 * Describes what a SelriDor project says it built: the shared layout block, and each emitted
 * object with its class kind, its properties and the pictures it refers to. Layout and property
 * values stay as JsonElement, so this type holds them unconverted.
 */
using System.Text.Json;

namespace Sellaren.Layout.Import;

/// <summary>
/// A SelriDor project's own description of the layout it was asked to build: the answer the editor's
/// reader checks its reconstruction against, because SelriDor also exports into other emulators'
/// dialects and cannot read anyone's properties back.
/// </summary>
public sealed record SelriDorGenerated
{
    public int Version { get; init; }
    /// <summary>
    /// Defaults to -1, so a count that was never set reads as -1 rather than as a real count of
    /// zero.
    /// </summary>
    public int Count { get; init; } = -1;

    /// <summary>The shared layout block (game/emulator/core/screen geometry).</summary>
    public IReadOnlyDictionary<string, JsonElement> Layout { get; init; } =
        new Dictionary<string, JsonElement>();

    public IReadOnlyList<SelriDorGeneratedObject> Objects { get; init; } = Array.Empty<SelriDorGeneratedObject>();
}

public sealed record SelriDorGeneratedObject
{
    /// <summary>The backend class kind that ended up emitted, e.g. ScreenObject, Flier.</summary>
    public required string ClassName { get; init; }

    public int? Component { get; init; }
    public string? Special { get; init; }

    /// <summary>The backend's getProperties(): the object as this profile writes it.</summary>
    public IReadOnlyDictionary<string, JsonElement> Props { get; init; } =
        new Dictionary<string, JsonElement>();

    /// <summary>
    /// Keyed by string and empty when none were given; each entry says where a picture comes from.
    /// </summary>
    public IReadOnlyDictionary<string, SelriDorPictureRef> Pictures { get; init; } =
        new Dictionary<string, SelriDorPictureRef>();
}

public sealed record SelriDorPictureRef
{
    public int? Component { get; init; }
    public string? Special { get; init; }
    public string? Property { get; init; }
    public bool Glass { get; init; }
    public int Flip { get; init; }
}
