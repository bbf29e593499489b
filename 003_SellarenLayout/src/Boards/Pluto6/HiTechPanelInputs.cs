using Sellaren.Core.Boards.Pluto6;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Memory;
using Sellaren.Core.Boards.Pluto6.Programs.Mining;
using Sellaren.Layout.Boards.Pluto6.Format;

namespace Sellaren.Layout.Boards.Pluto6;

/// <summary>
/// Rebinds a Hi-Tech panel's buttons from what the loaded program says its pad is called.
/// </summary>
/// <remarks>
/// The program packs each button's selector into a table, and the selector gives the line the
/// named pad reaches.
/// </remarks>
public static class HiTechPanelInputs
{
    /// <summary>The input name of the panel's START button.</summary>
    private const string Start = "start";

    /// <summary>
    /// Rebinds a program's Hi-Tech panel buttons to the input names its own tables give, where
    /// the manifest carries exactly one Pluto program. Any other manifest is returned unchanged.
    /// </summary>
    /// <param name="manifest">The manifest whose panel buttons to rebind.</param>
    /// <param name="entries">The Pluto6 program entries stored in the same bundle.</param>
    /// <param name="offered">The input names the runtime already honours; a button bound to one of
    /// them is left as drawn.</param>
    /// <returns>The manifest with any Hi-Tech panel buttons renamed; otherwise the same manifest.</returns>
    public static LayoutManifest Rebind(LayoutManifest manifest, IReadOnlyDictionary<string, byte[]> entries, IReadOnlySet<string> offered)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(offered);
        // Only a manifest holding exactly one Pluto program ROM is rebound. With none or several,
        // it is returned as is.
        if (Pluto6BundleSection.Read(manifest) is not { Roms.Count: 1 })
        {
            return manifest;
        }

        var lines = Lines(entries);
        // A null map means no stored program named any pads, so nothing is renamed.
        return lines is null ? manifest : Rebind(manifest, lines, offered);
    }

    /// <summary>
    /// Rebinds a Hi-Tech panel's buttons from a map of input name to selector line,
    /// however that map was obtained.
    /// </summary>
    /// <param name="manifest">The manifest whose panel buttons to rebind.</param>
    /// <param name="lines">The input name to selector line map for the fitted program.</param>
    /// <param name="offered">The input names the runtime already honours; see <see cref="Rebind(LayoutManifest, IReadOnlyDictionary{string, byte[]}, IReadOnlySet{string})"/>.</param>
    /// <returns>The manifest with any rebound buttons renamed; otherwise the same manifest.</returns>
    public static LayoutManifest Rebind(LayoutManifest manifest, IReadOnlyDictionary<string, int> lines, IReadOnlySet<string> offered)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(offered);

        var changed = false;
        // The lambda sets changed as it passes over both the main elements and every skin. It is
        // read only after both passes, at the return.
        List<LayoutElement> Skin(IReadOnlyList<LayoutElement> elements) => [.. elements.Select(element =>
        {
            // A button is left as drawn when it has no input, when the runtime already honours its
            // input, or when no line is found for it.
            if (element is not ButtonElement { Input: { } input } button || offered.Contains(input)
                || LineFor(input, lines) is not { } line)
            {
                return element;
            }

            changed = true;
            return button with { Input = CabinetInputCatalog.NumberedLineName(line) };
        })];

        var elements = Skin(manifest.Elements);
        // Skins are rebuilt on every call but are kept only if some button actually changed.
        var skins = manifest.Skins.Select(skin => skin with { Elements = Skin(skin.Elements) }).ToList();
        return changed ? manifest with { Elements = elements, Skins = skins } : manifest;
    }

    /// <summary>
    /// The selector line a panel input's pad reaches, given the fitted program's map.
    /// </summary>
    /// <remarks>
    /// An input is looked up by its own name. Failing that, START takes the line of the first start
    /// pad, or else the one line all start pads share; any other input keeps its name.
    /// </remarks>
    public static int? LineFor(string input, IReadOnlyDictionary<string, int> lines)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(lines);
        // An exact name wins. With a map from Lines, the match ignores case.
        if (lines.TryGetValue(input, out var line))
        {
            return line;
        }
        if (!string.Equals(input, Start, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // "start-1" is preferred. Otherwise every "start-" pad must share one line: start-2 and
        // start-3 both on 5 gives 5, while 5 and 6 gives null.
        if (lines.TryGetValue($"{Start}-1", out line))
        {
            return line;
        }
        int[] starts = [.. lines.Where(entry => entry.Key.StartsWith(Start + "-", StringComparison.OrdinalIgnoreCase)).Select(entry => entry.Value).Distinct()];
        return starts is [{ } onto] ? onto : null;
    }

    /// <summary>
    /// Each button's selector line in the fitted program, or <c>null</c> when the program names no pads.
    /// </summary>
    public static IReadOnlyDictionary<string, int>? Lines(IReadOnlyDictionary<string, byte[]> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var lines = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var conflicts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var recognised = false;
        foreach (var (name, bytes) in entries)
        {
            // Entries are skipped when they are not .s19, fail to parse, or have a canonical FPGA
            // register map.
            if (!name.EndsWith(".s19", StringComparison.OrdinalIgnoreCase) || Image(bytes) is not { } program
                || FpgaRegisterMap.ForImage(program.Data).IsCanonical)
            {
                continue;
            }

            foreach (var definition in HiTechPanelTable.Buttons(HiTechPanelTable.Mine(program.Data, program.BaseAddress)))
            {
                recognised = true;
                var line = HiTechPanelTable.LineOf(definition.Selector);
                // An input that two tables place on different lines is dropped once the loop ends.
                // A repeat on the same line is kept, and removing after the loop means a later
                // entry cannot restore it.
                if (lines.TryGetValue(definition.Input, out var onto) && onto != line)
                {
                    conflicts.Add(definition.Input);
                }
                else
                {
                    lines[definition.Input] = line;
                }
            }
        }

        foreach (var input in conflicts)
        {
            lines.Remove(input);
        }
        // A program that names pads yields a map even when conflicts have emptied it. An empty map
        // renames nothing but is still not null.
        return recognised ? lines : null;
    }

    /// <summary>The program image a stored S-record entry carries, or <c>null</c>.</summary>
    private static S19Image? Image(byte[] bytes)
    {
        try
        {
            using var reader = new StreamReader(new MemoryStream(bytes));
            var records = new List<string>();
            while (reader.ReadLine() is { } line)
            {
                records.Add(line);
            }
            return S19Image.Parse(records);
        }
        catch (Exception e) when (e is InvalidDataException or FormatException or ArgumentException)
        {
            // Only parse failures read as "no program"; other exceptions propagate.
            return null;
        }
    }
}
