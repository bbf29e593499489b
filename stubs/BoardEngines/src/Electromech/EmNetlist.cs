// Stand-in: an electromech's circuit (its netlist and the simulation that runs it) is an engine this
// project does not rebuild, and nothing in this tree describes the netlist files the tools write.
// This reader takes a plain text netlist - one part a line, "Kind Name argument...", a part's
// children indented under it, "#" starting a comment, "sound on off" after a part giving its
// effects, and "wire net colour" giving a net's wire colour; a part's quoted arguments name the
// nets its pins are on - which is enough to name the circuit's switches, solenoids and reels, and
// for the circuit editor to wire them (see EmCircuitEditor).
using System.Globalization;
using System.Text;

namespace Sellaren.Core.Boards.Electromech.Netlist;

/// <summary>The kinds of part a netlist names.</summary>
public static class EmKinds
{
    public static IReadOnlyList<string> All { get; } =
        ["Switch", "Solenoid", "Reel", "Cam", "Lamp", "Relay", "Motor", "Meter", "Coin", "Slide", "Group",
         "Rail", "Fuse", "Contact", "Bell", "Counter", "Wiper", "ReelMech", "ReelWiper", "WiperContact"];

    /// <summary>Whether a part of <paramref name="kind"/> may be placed in the circuit on its own; a contact sits in its relay, switch or cam.</summary>
    public static bool MayNest(string kind) => kind is not ("Contact" or "WiperContact");
}

/// <summary>One argument of a part, as written; <see cref="Quoted"/> where it was in quotes.</summary>
public sealed record EmArgument(string Text, bool Quoted = false);

/// <summary>One part of a netlist: its kind, its name, its arguments, its effects and its children.</summary>
public sealed class EmPart(string kind, string name, IReadOnlyList<EmArgument> arguments)
{
    private readonly List<EmPart> _children = [];

    public string Kind { get; } = kind;
    public string Name { get; internal set; } = name;
    public IReadOnlyList<EmArgument> Arguments { get; internal set; } = arguments;
    public IReadOnlyList<EmPart> Children => _children;

    /// <summary>The sound effect the part plays when it operates and when it releases, where it has one.</summary>
    public int? SoundOn { get; internal set; }
    public int? SoundOff { get; internal set; }

    /// <summary>Argument <paramref name="index"/>, or an empty string past the last.</summary>
    public string Pin(int index) => index >= 0 && index < Arguments.Count ? Arguments[index].Text : string.Empty;

    internal void Add(EmPart child) => _children.Add(child);

    internal bool Remove(EmPart child) => _children.Remove(child);
}

/// <summary>A netlist: its parts, and the lines the reader could not place.</summary>
public sealed class EmNetlist
{
    internal EmNetlist(List<EmPart> parts, IReadOnlyList<EmPart> unknown, Dictionary<string, int>? colours = null)
    {
        _parts = parts;
        Unknown = unknown;
        WireColours = colours ?? new Dictionary<string, int>(StringComparer.Ordinal);
    }

    private readonly List<EmPart> _parts;

    /// <summary>The top-level parts, in the order the netlist names them.</summary>
    public IReadOnlyList<EmPart> Parts => _parts;

    /// <summary>Each net's wire colour, where one was given.</summary>
    public Dictionary<string, int> WireColours { get; }

    internal void AddPart(EmPart part) => _parts.Add(part);

    internal bool RemovePart(EmPart part) => _parts.Remove(part);

    /// <summary>Blocks of a kind the reader does not know, kept by name.</summary>
    public IReadOnlyList<EmPart> Unknown { get; }

    /// <summary>Every part, depth first, with its dotted path.</summary>
    public IEnumerable<(EmPart Part, string Path)> Walk()
    {
        IEnumerable<(EmPart, string)> Walk(EmPart part, string path)
        {
            yield return (part, path);
            foreach (var child in part.Children)
                foreach (var inner in Walk(child, path + "." + child.Name)) yield return inner;
        }
        return Parts.SelectMany(p => Walk(p, p.Name));
    }

    /// <summary>Whether <paramref name="image"/> reads as a netlist: text whose first part line names a known kind.</summary>
    public static bool LooksLikeNetlist(ReadOnlySpan<byte> image)
    {
        if (image.IsEmpty || image.IndexOf((byte)0) >= 0) return false;
        var first = Lines(Encoding.UTF8.GetString(image)).FirstOrDefault();
        return first.Text is { } text && EmKinds.All.Contains(text.Split(' ', 2)[0]);
    }

    /// <summary>Reads a netlist; throws <see cref="InvalidDataException"/> on one that is not.</summary>
    public static EmNetlist Read(byte[] netlist)
    {
        ArgumentNullException.ThrowIfNull(netlist);
        if (!LooksLikeNetlist(netlist)) throw new InvalidDataException("It is not an electromech netlist.");
        var top = new List<EmPart>();
        var unknown = new List<EmPart>();
        var open = new List<(int Indent, EmPart Part)>();
        var colours = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (indent, text) in Lines(Encoding.UTF8.GetString(netlist)))
        {
            var words = Words(text);
            if (words.Count < 2) throw new InvalidDataException($"The line '{text}' names no part.");
            if (words[0].Text == "wire" && words.Count > 2 && Number(words[2].Text) is { } colour)
            {
                colours[words[1].Text] = colour;
                continue;
            }
            if (words[0].Text == "sound" && open.Count > 0)
            {
                var part = open[^1].Part;
                part.SoundOn = Number(words[1].Text);
                part.SoundOff = words.Count > 2 ? Number(words[2].Text) : null;
                continue;
            }
            var created = new EmPart(words[0].Text, words[1].Text, [.. words.Skip(2)]);
            while (open.Count > 0 && open[^1].Indent >= indent) open.RemoveAt(open.Count - 1);
            if (!EmKinds.All.Contains(created.Kind)) unknown.Add(created);
            else if (open.Count > 0) open[^1].Part.Add(created);
            else top.Add(created);
            open.Add((indent, created));
        }
        return new EmNetlist(top, unknown, colours);
    }

    /// <summary>The netlist as text the reader takes back: parts indented under their owners, then the wire colours.</summary>
    public byte[] Write()
    {
        var text = new StringBuilder();
        void Line(EmPart part, int depth)
        {
            text.Append(' ', depth * 2).Append(part.Kind).Append(' ').Append(part.Name);
            foreach (var argument in part.Arguments)
                text.Append(' ').Append(argument.Quoted ? "\"" + argument.Text + "\"" : argument.Text);
            text.Append('\n');
            if (part.SoundOn is not null)
                text.Append(' ', depth * 2 + 2).Append("sound ").Append(part.SoundOn.Value.ToString(CultureInfo.InvariantCulture))
                    .Append(part.SoundOff is { } off ? " " + off.ToString(CultureInfo.InvariantCulture) : string.Empty).Append('\n');
            foreach (var child in part.Children) Line(child, depth + 1);
        }
        foreach (var part in Parts.Concat(Unknown)) Line(part, 0);
        foreach (var (net, colour) in WireColours.OrderBy(c => c.Key, StringComparer.Ordinal))
            text.Append("wire ").Append(net).Append(' ').Append(colour.ToString(CultureInfo.InvariantCulture)).Append('\n');
        return Encoding.UTF8.GetBytes(text.ToString());
    }

    private static int? Number(string text)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;

    private static IEnumerable<(int Indent, string Text)> Lines(string text)
    {
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r', ' ', '\t');
            var trimmed = line.TrimStart();
            if (trimmed.Length == 0 || trimmed[0] == '#') continue;
            yield return (line.Length - trimmed.Length, trimmed);
        }
    }

    // Words split on spaces; a word in double quotes keeps its spaces.
    private static List<EmArgument> Words(string text)
    {
        var words = new List<EmArgument>();
        for (var i = 0; i < text.Length;)
        {
            if (text[i] == ' ') { i++; continue; }
            if (text[i] == '"')
            {
                var end = text.IndexOf('"', i + 1);
                if (end < 0) end = text.Length;
                words.Add(new EmArgument(text[(i + 1)..end], true));
                i = end + 1;
                continue;
            }
            var stop = text.IndexOf(' ', i);
            if (stop < 0) stop = text.Length;
            words.Add(new EmArgument(text[i..stop]));
            i = stop;
        }
        return words;
    }
}
