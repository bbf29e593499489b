// Stand-in: an electromechanical machine's netlist - the relay logic an ELECTRO set describes - is
// part of an engine this project does not rebuild. This reader takes a plain line form of one, in
// which each line is a part:
//
//     ; a comment
//     Kind Name [argument ...]
//
// Arguments are words or "quoted text"; key=value arguments carry a part's settings (stops=20 on
// a reel, on=3 and off=4 for the sound effects its switching plays). A line indented deeper than
// the line above nests its part inside that one. Parts of a kind it does not know are kept apart
// as unknown blocks.
using System.Globalization;
using System.Text;

namespace Sellaren.Core.Boards.Electromech.Netlist;

/// <summary>The kinds of part a netlist holds.</summary>
public static class EmKinds
{
    /// <summary>Every kind, in the order an editor offers them.</summary>
    public static IReadOnlyList<string> All { get; } =
        ["Group", "Switch", "Relay", "Solenoid", "Lamp", "Reel", "Meter", "Motor", "Timer", "Sounder"];

    /// <summary>Whether a part of this kind may sit inside another part.</summary>
    public static bool MayNest(string kind) => All.Contains(kind, StringComparer.Ordinal);
}

/// <summary>One argument of a part: its text, and whether it was quoted.</summary>
public sealed record EmArgument(string Value, bool Quoted);

/// <summary>One part of a netlist.</summary>
public sealed class EmPart
{
    private readonly List<EmPart> _children = [];

    public EmPart(string kind, string name, IEnumerable<EmArgument>? arguments = null)
    {
        Kind = kind ?? throw new ArgumentNullException(nameof(kind));
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Arguments = [.. arguments ?? []];
    }

    public string Kind { get; }
    public string Name { get; set; }
    public List<EmArgument> Arguments { get; }
    public IReadOnlyList<EmPart> Children => _children;
    public EmPart? Parent { get; private set; }

    /// <summary>The part's names from the outermost part down, joined with dots.</summary>
    public string Path => Parent is null ? Name : Parent.Path + "." + Name;

    /// <summary>The sound effect its switching on plays, where it names one.</summary>
    public int? SoundOn => Number("on");

    /// <summary>The sound effect its switching off plays, where it names one.</summary>
    public int? SoundOff => Number("off");

    /// <summary>A key=value argument's number, or null.</summary>
    public int? Number(string key)
    {
        foreach (var argument in Arguments)
        {
            var at = argument.Value.IndexOf('=');
            if (at > 0 && string.Equals(argument.Value[..at], key, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(argument.Value[(at + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                return n;
        }
        return null;
    }

    public void Add(EmPart child)
    {
        ArgumentNullException.ThrowIfNull(child);
        child.Parent = this;
        _children.Add(child);
    }

    public bool Remove(EmPart child)
    {
        if (!_children.Remove(child)) return false;
        child.Parent = null;
        return true;
    }
}

/// <summary>A netlist: its parts, outermost first, and the blocks it could not read.</summary>
public sealed class EmNetlist
{
    private readonly List<EmPart> _roots;

    public EmNetlist(IEnumerable<EmPart> roots, IEnumerable<EmPart>? unknown = null)
    {
        _roots = [.. roots];
        Unknown = [.. unknown ?? []];
    }

    /// <summary>The outermost parts.</summary>
    public List<EmPart> Roots => _roots;

    /// <summary>Every part, each before the parts inside it.</summary>
    public IReadOnlyList<EmPart> Parts => [.. Walk().Select(w => w.Part)];

    /// <summary>Parts of kinds the reader does not know.</summary>
    public IReadOnlyList<EmPart> Unknown { get; }

    /// <summary>Every part with its path, each before the parts inside it.</summary>
    public IEnumerable<(EmPart Part, string Path)> Walk()
    {
        var stack = new Stack<EmPart>(Enumerable.Reverse(_roots));
        while (stack.Count > 0)
        {
            var part = stack.Pop();
            yield return (part, part.Path);
            for (int i = part.Children.Count - 1; i >= 0; i--) stack.Push(part.Children[i]);
        }
    }

    /// <summary>Whether an image reads as a netlist: text whose first part line starts with a known kind.</summary>
    public static bool LooksLikeNetlist(ReadOnlySpan<byte> image)
    {
        if (image.IsEmpty || image.IndexOf((byte)0) >= 0) return false;
        foreach (var line in Lines(Encoding.UTF8.GetString(image)))
            return EmKinds.All.Contains(line.Words[0].Value, StringComparer.Ordinal);
        return false;
    }

    /// <summary>Reads a netlist.</summary>
    /// <exception cref="InvalidDataException">The image holds no part.</exception>
    public static EmNetlist Read(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        var roots = new List<EmPart>();
        var unknown = new List<EmPart>();
        var open = new List<(int Indent, EmPart Part)>();
        foreach (var (indent, words) in Lines(Encoding.UTF8.GetString(image)))
        {
            var part = new EmPart(words[0].Value, words.Count > 1 ? words[1].Value : words[0].Value, words.Skip(2));
            if (!EmKinds.All.Contains(part.Kind, StringComparer.Ordinal))
            {
                unknown.Add(part);
                continue;
            }
            open.RemoveAll(o => o.Indent >= indent);
            if (open.Count > 0) open[^1].Part.Add(part);
            else roots.Add(part);
            open.Add((indent, part));
        }
        if (roots.Count == 0 && unknown.Count == 0) throw new InvalidDataException("The netlist holds no part.");
        return new EmNetlist(roots, unknown);
    }

    /// <summary>The netlist in its line form.</summary>
    public byte[] Write()
    {
        var text = new StringBuilder();
        foreach (var (part, _) in Walk())
        {
            int depth = 0;
            for (var p = part.Parent; p is not null; p = p.Parent) depth++;
            text.Append(' ', depth * 2).Append(part.Kind).Append(' ').Append(Quote(new EmArgument(part.Name, part.Name.Contains(' '))));
            foreach (var argument in part.Arguments) text.Append(' ').Append(Quote(argument));
            text.Append('\n');
        }
        return Encoding.UTF8.GetBytes(text.ToString());
    }

    private static string Quote(EmArgument argument) => argument.Quoted ? "\"" + argument.Value + "\"" : argument.Value;

    private static IEnumerable<(int Indent, List<EmArgument> Words)> Lines(string text)
    {
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var body = line.TrimStart();
            if (body.Length == 0 || body[0] == ';') continue;
            var words = Words(body);
            if (words.Count > 0) yield return (line.Length - body.Length, words);
        }
    }

    private static List<EmArgument> Words(string body)
    {
        var words = new List<EmArgument>();
        int i = 0;
        while (i < body.Length)
        {
            if (char.IsWhiteSpace(body[i])) { i++; continue; }
            if (body[i] == '"')
            {
                int end = body.IndexOf('"', i + 1);
                if (end < 0) end = body.Length;
                words.Add(new EmArgument(body[(i + 1)..end], true));
                i = end + 1;
            }
            else
            {
                int end = i;
                while (end < body.Length && !char.IsWhiteSpace(body[end])) end++;
                words.Add(new EmArgument(body[i..end], false));
                i = end;
            }
        }
        return words;
    }
}
