using System.Collections.Concurrent;
using SixLabors.Fonts;
using Sellaren.Layout.Fonts;

namespace Sellaren.Cabinet.Render;

/// <summary>
/// The typefaces a render draws with. ImageSharp takes a <see cref="Font"/> built from a
/// <see cref="FontFamily"/>, so every family a skin names has to be resolved here: first the
/// operator's own files the skin bundled, then the machine, then a fallback the assembly carries.
/// </summary>
internal sealed class RenderFonts
{
    private const string FallbackResource = "Sellaren.Cabinet.Render.Fonts.DejaVuSansMono.ttf";

    private readonly FontFamily _fallback;
    private readonly FontCollection _bundle = new();
    private readonly Dictionary<string, FontFamily> _bundleFamilies = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, FontFamily> _resolved = new(StringComparer.OrdinalIgnoreCase);

    public RenderFonts(IReadOnlyDictionary<string, byte[]> otherEntries)
    {
        ArgumentNullException.ThrowIfNull(otherEntries);

        // A missing fallback fails at construction, so every later lookup has a family to return.
        using var stream = typeof(RenderFonts).Assembly.GetManifestResourceStream(FallbackResource)
            ?? throw new InvalidOperationException($"The fallback typeface {FallbackResource} is not embedded.");
        _fallback = new FontCollection().Add(stream);

        foreach (var bundled in EmbeddedFonts.List(otherEntries))
        {
            // A listed face whose bytes are not in the entries is skipped.
            if (!otherEntries.TryGetValue(bundled.EntryPath, out var bytes)) { continue; }
            try
            {
                using var memory = new MemoryStream(bytes, writable: false);
                var family = _bundle.Add(memory);
                // TryAdd keeps the first face under a name. Each face is found both by the name
                // the skin gives and by the name the file reports.
                _bundleFamilies.TryAdd(bundled.Family, family);
                _bundleFamilies.TryAdd(family.Name, family);
            }
            catch (Exception ex) when (ex is InvalidFontFileException or NotSupportedException or ArgumentException)
            {
                // A face that cannot be read is skipped; its family resolves through the system
                // fonts or the embedded fallback instead.
            }
        }
    }

    public FontFamily Fallback => _fallback;

    public FontFamily Family(string family)
    {
        // Blank names go straight to the fallback and are not cached.
        if (string.IsNullOrWhiteSpace(family)) { return _fallback; }
        if (_resolved.TryGetValue(family, out var cached)) { return cached; }

        // Resolve an alias before looking it up; a name nothing provides falls through to the
        // embedded typeface.
        var name = (FontAliases.Resolve(family) ?? family).Trim();
        // Order: the alias-resolved name in the bundle, then the raw trimmed name in the bundle,
        // then system fonts under the resolved name, then the fallback.
        var resolved =
            _bundleFamilies.TryGetValue(name, out var bundled) ? bundled
            : _bundleFamilies.TryGetValue(family.Trim(), out bundled) ? bundled
            : SystemFonts.TryGet(name, out var system) ? system
            : _fallback;

        // Misses are cached too, under the name exactly as asked for.
        _resolved[family] = resolved;
        return resolved;
    }

    /// <summary>A concrete face. Bold maps to the family's bold member when it has one.</summary>
    public Font Font(string family, float size, bool bold)
    {
        var face = Family(family);
        size = Math.Max(1f, size);
        // With no bold member, a bold request draws the regular face.
        return bold && HasBold(face)
            ? face.CreateFont(size, FontStyle.Bold)
            : face.CreateFont(size, FontStyle.Regular);
    }

    private static bool HasBold(FontFamily family)
    {
        foreach (var style in family.GetAvailableStyles())
        {
            if (style == FontStyle.Bold) { return true; }
        }
        return false;
    }
}
