using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Layout.Boards.Pluto6.Format;

namespace Sellaren.Layout.Boards.Pluto6;

/// <summary>
/// The Pluto 6 share of a bundle: the program bindings, the compact flash path and the reel theme.
/// </summary>
public sealed record Pluto6BundleSection
{
    /// <summary>The key the section is stored under in a manifest's extension data.</summary>
    public const string Key = "pluto6";

    /// <summary>
    /// A section built without an initializer still has an empty list of bindings, never a null
    /// one.
    /// </summary>
    public Pluto6BundleSection() => Roms = Array.Empty<Format.RomBinding>();

    /// <summary>
    /// Copying is deliberately shallow: a copy shares the original's list and dictionary.
    /// </summary>
    private Pluto6BundleSection(Pluto6BundleSection original) => (Roms, CompactFlashPath, ReelTheme) = (original.Roms, original.CompactFlashPath, original.ReelTheme);

    /// <summary>Every program image the layout runs, and the board each one runs in.</summary>
    [JsonPropertyName("roms")]
    public IReadOnlyList<Format.RomBinding> Roms { get; init; }

    /// <summary>The compact flash folder the boards read when a binding names none of its own.</summary>
    [JsonPropertyName("compactFlashPath")]
    public string CompactFlashPath { get; init; }

    /// <summary>The reel theme, or null when the manifest gives none.</summary>
    [JsonPropertyName("reelTheme")]
    public IReadOnlyDictionary<string, string> ReelTheme { get; init; }

    /// <summary>
    /// Reads a manifest's Pluto 6 section, and hands back nothing at all when there is not one.
    /// </summary>
    public static Pluto6BundleSection Read(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // Only an exact "pluto6" key counts. A manifest with no extension bag, or without that
        // key, gives null rather than an empty section.
        if (manifest.ExtensionData is { } extensions && extensions.TryGetValue(Key, out var element))
        {
            // A key whose value is JSON null also comes back as null.
            return element.Deserialize<Pluto6BundleSection>(LayoutJson.Options);
        }

        return null;
    }

    /// <summary>Returns the manifest with this section in its extension bag, replacing one already there.</summary>
    public LayoutManifest WriteTo(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // The bag is copied, not edited, so the manifest passed in keeps its own extension data.
        // Only the returned record carries the new section.
        var extensions = manifest.ExtensionData is null
            ? new Dictionary<string, JsonElement>(StringComparer.Ordinal)
            : new Dictionary<string, JsonElement>(manifest.ExtensionData, StringComparer.Ordinal);

        // The indexer replaces an existing "pluto6" entry, where Add would throw.
        extensions[Key] = ToElement();
        return manifest with { ExtensionData = extensions };
    }

    public JsonElement ToElement() => JsonSerializer.SerializeToElement(this, LayoutJson.Options);

    /// <summary>
    /// Takes the Pluto 6 share out of a built manifest.
    /// </summary>
    public static Pluto6BundleSection From(Format.LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        return new Pluto6BundleSection
        {
            Roms = manifest.Roms,
            CompactFlashPath = manifest.CompactFlashPath,

            // Empty means "not given", which is how the manifest reads it, so it is stored as that.
            ReelTheme = manifest.ReelTheme.Count > 0 ? new Dictionary<string, string>(manifest.ReelTheme) : null,
        };
    }

    /// <summary>Rebuilds a manifest from this section under the given name.</summary>
    public Format.LayoutManifest ToManifest(string name) =>
        new Format.LayoutManifest
        {
            Name = name,
            Roms = Roms,
            CompactFlashPath = CompactFlashPath,
            ReelTheme = ReelTheme ?? new Dictionary<string, string>(),
        };
}
