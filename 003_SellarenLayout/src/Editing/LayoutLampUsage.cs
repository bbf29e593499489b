namespace Sellaren.Layout.Editing;

/// <summary>
/// The board addresses a layout's elements might send, gathered once so that a
/// helper asking about one lamp does not re-walk every element to do it.
/// </summary>
public sealed class LayoutLampUsage
{
    /// <summary>
    /// Keyed by board index, so the same port and bit on two boards stay distinct. A set only
    /// exists once something was added, so no board maps to an empty set.
    /// </summary>
    private readonly Dictionary<int, HashSet<(int Port, int Bit)>> _addresses = [];
    /// <summary>
    /// Name sets ignore case; see Add.
    /// </summary>
    private readonly Dictionary<int, HashSet<string>> _names = [];

    private LayoutLampUsage() { }

    /// <summary>How many addresses and names were gathered.</summary>
    public int Count => _addresses.Values.Sum(set => set.Count) +
                        _names.Values.Sum(set => set.Count);

    /// <summary>
    /// Everything a manifest's elements could turn on, as the lamps they are bound
    /// to — the base picture's as well as every skin's.
    /// </summary>
    public static LayoutLampUsage Of(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Base elements and every skin's go into one walk; a lamp bound in several places is
        // recorded once.
        return Of(manifest.Elements.Concat(manifest.Skins.SelectMany(skin => skin.Elements)));
    }

    /// <summary>
    /// Everything a set of elements could turn on, as the lamps they are bound to.
    /// </summary>
    public static LayoutLampUsage Of(IEnumerable<LayoutElement> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);

        var usage = new LayoutLampUsage();
        foreach (LayoutElement element in elements)
        {
            foreach (LampBinding lamp in References(element))
            {
                usage.Add(element.BoardIndex, lamp);
            }
        }

        return usage;
    }

    /// <summary>
    /// Every lamp an element drives, leaving out the ones it does not have.
    /// </summary>
    public static IEnumerable<LampBinding> References(LayoutElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Element kinds not listed contribute nothing.
        IEnumerable<LampBinding> lamps = element switch
        {
            LampElement lamp => LampReferences(lamp),
            ButtonElement button => new[] { button.Lamp },
            ReelElement reel => ReelReferences(reel),
            TextLabelElement label => new[] { label.Lamp },
            StatsPanelElement panel => [.. panel.WinRowLamps ?? [], .. panel.WinRowValueLamps ?? []],
            LampSegmentDisplayElement display =>
                display.Digits.SelectMany(digit => digit.Segments),
            _ => Array.Empty<LampBinding>()
        };
        // OfType drops null entries, such as an unset SecondLamp or a button with no lamp. Every
        // switch arm may therefore yield nulls.
        return lamps.OfType<LampBinding>();
    }

    /// <summary>True when a manifested lamp is the board address the controller asks after.</summary>
    public bool Uses(int board, LampBinding lamp)
    {
        ArgumentNullException.ThrowIfNull(lamp);
        // Add never records LED lamps, so asking about one is always false.
        if (lamp.IsLed)
        {
            return false;
        }

        // A named lamp is looked up by name only, never by its port and bit, matching how Add
        // filed it.
        return lamp.Name is { } name ? UsesName(board, name) : UsesAddress(board, lamp.Port, lamp.Bit);
    }

    /// <summary>True when a manifested bit-lamp wiring is the requested address.</summary>
    public bool UsesAddress(int board, int port, int bit)
        => _addresses.TryGetValue(board, out var set) && set.Contains((port, bit));

    /// <summary>True when a manifested lamp is named by this layout.</summary>
    public bool UsesName(int board, string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return _names.TryGetValue(board, out var set) && set.Contains(name);
    }

    /// <summary>True when another walk found exactly what this one did.</summary>
    public bool SameAs(LayoutLampUsage? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Equal key counts, plus every key found with an equal set, mean both tables hold the same
        // boards.
        return SameSets(_addresses, other._addresses) && SameSets(_names, other._names);
    }

    /// <summary>Compares two tables the same way — count of keys, then set equality per key.</summary>
    private static bool SameSets<T>(Dictionary<int, HashSet<T>> mine, Dictionary<int, HashSet<T>> theirs)
    {
        if (mine.Count != theirs.Count)
        {
            return false;
        }

        foreach ((int board, HashSet<T> set) in mine)
        {
            // SetEquals uses this set's comparer, so names differing only in case match.
            if (!theirs.TryGetValue(board, out HashSet<T>? other) || !set.SetEquals(other))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Writes down one lamp the way the helpers look it up.</summary>
    private void Add(int board, LampBinding lamp)
    {
        if (lamp.IsLed)
        {
            return;
        }

        if (lamp.Name is { } name)
        {
            // An empty name records nothing; it does not fall back to port and bit.
            if (name.Length == 0)
            {
                return;
            }

            if (!_names.TryGetValue(board, out HashSet<string>? names))
            {
                // OrdinalIgnoreCase makes "Reel1" and "REEL1" one entry.
                _names[board] = names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            names.Add(name);
            return;
        }

        if (!_addresses.TryGetValue(board, out HashSet<(int Port, int Bit)>? set))
        {
            _addresses[board] = set = [];
        }

        set.Add((lamp.Port, lamp.Bit));
    }

    /// <summary>Every lamp a lamp element drives, main lamp first.</summary>
    private static IEnumerable<LampBinding> LampReferences(LampElement lamp)
    {
        // Null bindings are yielded as they come; References filters them out.
        yield return lamp.Lamp;
        yield return lamp.SecondLamp;
        foreach (LampLight extra in lamp.ExtraLamps ?? [])
        {
            yield return extra.Lamp;
        }

        foreach (LampBlend blend in lamp.Blend ?? [])
        {
            yield return blend.Lamp;
        }

        foreach (LampPictureLine line in lamp.Lines ?? [])
        {
            yield return line.Lamp;
        }
    }

    /// <summary>Every lamp a reel element drives: its static row lamps, then each row's own sockets.</summary>
    private static IEnumerable<LampBinding> ReelReferences(ReelElement reel)
    {
        foreach (LampBinding lamp in reel.RowLamps ?? [])
        {
            yield return lamp;
        }

        foreach (ReelRowLamp row in reel.RowLights ?? [])
        {
            yield return row.Lamp;
            foreach (LampBlend blend in row.Blend ?? [])
            {
                yield return blend.Lamp;
            }

            // A row without a grid contributes no cells.
            foreach (LampBinding cell in row.Grid?.OtherCells ?? [])
            {
                yield return cell;
            }
        }
    }
}
