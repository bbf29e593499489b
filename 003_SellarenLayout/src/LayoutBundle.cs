using System.Runtime.CompilerServices;

namespace Sellaren.Layout;

/// <summary>
/// An open, in-memory <c>.sellaren</c> layout bundle: the parsed manifest plus its RAW BYTES — profile
/// JSON, artwork images, and embedded ROM bytes.
/// </summary>
public sealed class LayoutBundle
{
    public LayoutManifest Manifest { get; set; }
    /// <summary>
    /// Keys ignore case, so two entries differing only in case collapse to one, and the later one
    /// wins. The writer emits these under their own paths in ordinal key order.
    /// </summary>
    public Dictionary<string, byte[]> OtherEntries { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> VariantProfiles { get; } = new(StringComparer.OrdinalIgnoreCase);

    public LayoutBundle(LayoutManifest manifest, Dictionary<string, byte[]>? assets = null,
                        Dictionary<string, byte[]>? roms = null, IReadOnlyList<LayoutBundle>? nodes = null)
    {
        // Dictionaries passed in are stored as given, keeping the caller's comparer. Only the
        // defaults are case-insensitive.
        Manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
        Assets = assets ?? new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        Roms = roms ?? new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        Nodes = nodes ?? Array.Empty<LayoutBundle>();
    }

    /// <summary>Attaches per-variant profile JSONs (keyed by <see cref="BundleEntries.VariantProfileName"/>).</summary>
    public LayoutBundle WithVariantProfiles(IReadOnlyDictionary<string, string>? profiles)
    {
        // A null map is a no-op. Same-named profiles overwrite earlier ones. This mutates and
        // returns the same instance so calls can be chained.
        if (profiles is not null) foreach (var (name, json) in profiles) VariantProfiles[name] = json;
        return this;
    }

    /// <summary>Attaches carried-forward non-rendering entries.</summary>
    public LayoutBundle WithOtherEntries(IReadOnlyDictionary<string, byte[]>? entries)
    {
        if (entries is not null) foreach (var (name, bytes) in entries) OtherEntries[name] = bytes;
        return this;
    }

    /// <summary>Rebuilds a bundle from its unpacked pieces WITHOUT re-serializing the manifest.</summary>
    public static LayoutBundle Rebuild(LayoutManifest manifest, Dictionary<string, byte[]> assets,
                                       Dictionary<string, byte[]> roms, string? profileJson,
                                       IReadOnlyDictionary<string, string> variantProfiles,
                                       IReadOnlyDictionary<string, byte[]> otherEntries,
                                       IReadOnlyList<LayoutBundle>? nodes = null)
        => new LayoutBundle(manifest, assets: assets, roms: roms, nodes: nodes) { ProfileJson = profileJson }
            .WithVariantProfiles(variantProfiles)
            .WithOtherEntries(otherEntries);

    /// <summary>Real artwork image bytes keyed by layout-relative path (e.g. <c>assets/cabinet.png</c>).</summary>
    public Dictionary<string, byte[]> Assets { get; }

    /// <summary>Raw ROM file bytes keyed by bare filename, as packaged.</summary>
    public Dictionary<string, byte[]> Roms { get; }

    /// <summary>Inner profile JSON source (<c>profile.json</c>), written back verbatim.</summary>
    public string? ProfileJson { get; set; }

    /// <summary>Ordered sub-nodes (<c>nodeN/</c>), empty for a single-cabinet bundle.</summary>
    public IReadOnlyList<LayoutBundle> Nodes { get; }

    /// <summary>
    /// A container is a bundle whose manifest declares nodes.
    /// </summary>
    public bool IsMultiNode => Manifest.Nodes.Count > 0;

    /// <summary>
    /// Which embedded ROM variant the bundle resolves to: the requested id, else the layout's pinned
    /// selection, else its declared default, else the first variant; null when the layout declares none.
    /// </summary>
    public LayoutRomVariant? ResolveRomVariant(string? variantId = null)
    {
        var variants = Manifest.RomVariants;
        if (variants.Count == 0) return null;
        static LayoutRomVariant? Named(string? id, IReadOnlyList<LayoutRomVariant> vs)
            => id is null ? null : vs.FirstOrDefault(v => string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase));
        // An id that names no declared variant falls through to the next choice rather than
        // failing. For example, requesting "eu" when only "us" and "jp" exist yields the pinned,
        // default or first variant.
        return Named(variantId, variants)
            ?? Named(Manifest.SelectedRomVariantId, variants)
            ?? Named(Manifest.DefaultRomVariantId, variants)
            ?? variants[0];
    }

    /// <summary>The resolved variant's game ROM bytes (the scanned game file when no variant is declared); null when not embedded.</summary>
    public byte[]? GameRom(string? variantId = null)
    {
        var variant = ResolveRomVariant(variantId);
        // The scan is used only when no variants are declared. A declared variant whose GameRom is
        // not packaged gives null, not the scanned file.
        string? file = variant is not null ? variant.GameRom : ScanRoms().GameFile;
        return file is not null && Roms.TryGetValue(file, out var b) ? b : null;
    }

    /// <summary>The scanned sound ROM bytes; null when not embedded.</summary>
    public byte[]? SoundRom()
    {
        string? file = ScanRoms().SoundFile;
        return file is not null && Roms.TryGetValue(file, out var b) ? b : null;
    }

    /// <summary>Page-B bytes for a two-plane set: the entry named after the variant's game ROM stem plus "_pageb", else the scanned page-B file.</summary>
    public byte[]? GamePageBRom(string? variantId = null)
    {
        var variant = ResolveRomVariant(variantId);
        // Only stems are compared, so "game.bin" pairs with "game_pageb.rom" whatever the
        // extension. If several extensions match, the first in dictionary order wins.
        string? file = variant is not null
            ? Roms.Keys.FirstOrDefault(n => string.Equals(Path.GetFileNameWithoutExtension(n),
                Path.GetFileNameWithoutExtension(variant.GameRom) + "_pageb", StringComparison.OrdinalIgnoreCase))
            : ScanRoms().GamePageBFile;
        return file is not null && Roms.TryGetValue(file, out var b) ? b : null;
    }

    /// <summary>The profile JSON to drive a launch as: the resolved variant's packaged profile when present, else the base profile.</summary>
    public string? ProfileJsonFor(string? variantId = null)
    {
        var variant = ResolveRomVariant(variantId);
        // A variant without a packaged profile falls back to the base profile, which may itself be
        // null.
        return variant is not null && VariantProfiles.TryGetValue(BundleEntries.VariantProfileName(variant.Id), out var json)
            ? json
            : ProfileJson;
    }

    /// <summary>
    /// The ROM names are rescanned on every call; nothing is cached.
    /// </summary>
    public RomScan ScanRoms() => RomScanner.Scan(Roms.Keys.ToList());
}
