// Part of the electromech stand-in: edits the plain-text netlist the stand-in reads (see
// EmNetlist). A part's quoted arguments name the nets its pins are on, so wiring two pins puts
// them on one net; each edit can be undone, and the circuit is checked and saved in the same text.
using System.Globalization;
using Sellaren.Core.Boards.Electromech.Netlist;

namespace Sellaren.Core.Boards.Electromech.Circuit;

/// <summary>A pin of a part: where it is (the part's path and the pin), its label, and the net it is on.</summary>
public sealed record EmNode(string Path, string Pin, string Net);

/// <summary>A net: the pins on it, and the colour its wire is drawn in.</summary>
public sealed record EmNet(string Name, IReadOnlyList<EmNode> Nodes, int Colour);

/// <summary>A problem the check found: where (empty for the whole circuit), and whether it stops the circuit running.</summary>
public sealed record EmIssue(string Path, bool IsError, string Message)
{
    public override string ToString() => (IsError ? "Error" : "Warning") + (Path.Length > 0 ? " at " + Path : string.Empty) + ": " + Message;
}

/// <summary>Edits an electromech's netlist: its parts, their settings and their wiring, with undo.</summary>
public sealed class EmCircuitEditor
{
    private readonly Stack<byte[]> _undo = new();
    private readonly Stack<byte[]> _redo = new();

    public EmCircuitEditor(EmNetlist netlist)
    {
        ArgumentNullException.ThrowIfNull(netlist);
        Netlist = netlist;
    }

    /// <summary>The netlist as it stands.</summary>
    public EmNetlist Netlist { get; private set; }

    /// <summary>Whether there are edits not yet saved.</summary>
    public bool Dirty { get; private set; }

    /// <summary>Raised after every edit, undo and redo.</summary>
    public event Action? Changed;

    /// <summary>The kinds of part, each with the heading its group goes under.</summary>
    public static IReadOnlyList<(string Kind, string Heading)> Groups { get; } =
        [.. EmKinds.All.Where(EmKinds.MayNest).Select(kind => (kind, kind + "s"))];

    /// <summary>The circuit's own parts of <paramref name="kind"/>, not those inside other parts.</summary>
    public IReadOnlyList<EmPart> PartsIn(string kind) => [.. Netlist.Parts.Where(part => part.Kind == kind)];

    /// <summary>The part at a dotted path, or null.</summary>
    public EmPart? Find(string path) => Netlist.Walk().FirstOrDefault(w => w.Path == path).Part;

    /// <summary>
    /// A cam's pattern: the stretches, in whole degrees from 0 to 360, where its contact rests,
    /// such as "10-72, 82-144".
    /// </summary>
    /// <exception cref="FormatException">A stretch that is not two degrees, in order, within 0 to 360.</exception>
    public static IReadOnlyList<(int Start, int End)> ParsePattern(string pattern)
    {
        var runs = new List<(int, int)>();
        foreach (var run in (pattern ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var ends = run.Split('-', StringSplitOptions.TrimEntries);
            if (ends.Length != 2
                || !int.TryParse(ends[0], NumberStyles.None, CultureInfo.InvariantCulture, out var start)
                || !int.TryParse(ends[1], NumberStyles.None, CultureInfo.InvariantCulture, out var end)
                || start >= end || end > 360)
                throw new FormatException($"'{run}' is not a stretch of degrees such as 10-72.");
            runs.Add((start, end));
        }
        return runs;
    }

    /// <summary>Adds a part of <paramref name="kind"/>, on its own or inside <paramref name="parent"/>, under a free name and with its pins unwired.</summary>
    public EmPart Add(string kind, EmPart? parent)
    {
        if (!EmKinds.All.Contains(kind)) throw new ArgumentException($"There is no part of kind {kind}.", nameof(kind));
        var siblings = parent?.Children ?? Netlist.Parts;
        var number = 1;
        while (siblings.Any(p => p.Name == kind + number)) number++;
        // Each pin starts on a net of its own; a reel, cam or switch starts from a working setting.
        var free = FreeNet();
        var next = int.Parse(free.AsSpan(1), CultureInfo.InvariantCulture);
        List<EmArgument> arguments = kind switch
        {
            "Reel" => [new EmArgument("20")],
            "Cam" => [new EmArgument("0-180", true)],
            "Switch" => [new EmArgument("0")],
            _ => [.. PinLabels(kind).Select((_, i) => new EmArgument("N" + (next + i).ToString(CultureInfo.InvariantCulture), true))],
        };
        var part = new EmPart(kind, kind + number, arguments);
        Edit(() =>
        {
            if (parent is null) Netlist.AddPart(part);
            else parent.Add(part);
        });
        return part;
    }

    /// <summary>Takes a part out, with everything inside it; its pins leave their nets.</summary>
    public void Remove(EmPart part) => Edit(() =>
    {
        if (!Netlist.RemovePart(part))
            Netlist.Walk().Select(w => w.Part).FirstOrDefault(owner => owner.Children.Contains(part))?.Remove(part);
    });

    /// <summary>Renames a part; a name must be one word, without dots, and not shared with a part beside it.</summary>
    public void Rename(EmPart part, string name)
    {
        var trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length == 0 || trimmed.Any(c => char.IsWhiteSpace(c) || c is '.' or '"'))
            throw new FormatException("A name is one word, without dots or quotes.");
        var siblings = Netlist.Parts.Contains(part) ? Netlist.Parts
            : Netlist.Walk().Select(w => w.Part).FirstOrDefault(owner => owner.Children.Contains(part))?.Children ?? [];
        if (siblings.Any(p => !ReferenceEquals(p, part) && p.Name == trimmed))
            throw new InvalidOperationException($"A part beside it is already called {trimmed}.");
        Edit(() => part.Name = trimmed);
    }

    /// <summary>Sets the part's argument at <paramref name="index"/>, filling any arguments before it with blanks.</summary>
    public void SetArgument(EmPart part, int index, EmArgument value)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        var arguments = part.Arguments.ToList();
        while (arguments.Count <= index) arguments.Add(new EmArgument(string.Empty));
        arguments[index] = value;
        Edit(() => part.Arguments = arguments);
    }

    /// <summary>Sets a cam's pattern, once it reads.</summary>
    public void SetCamPattern(EmPart part, string pattern)
    {
        ParsePattern(pattern);
        SetArgument(part, 0, new EmArgument(pattern.Trim(), true));
    }

    /// <summary>Sets a reel's number of stops.</summary>
    public void SetStops(EmPart part, int stops)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(stops, 1);
        SetArgument(part, 0, new EmArgument(stops.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>The part's pins, each with the net its argument names.</summary>
    public IReadOnlyList<EmNode> Pins(EmPart part)
    {
        var path = Netlist.Walk().FirstOrDefault(w => ReferenceEquals(w.Part, part)).Path;
        if (path is null) return [];
        return [.. PinLabels(part.Kind).Select((label, i) => new EmNode(path + "." + label, label, part.Pin(i)))];
    }

    /// <summary>The net the pin is wired into with at least one other pin; null for a pin wired to nothing.</summary>
    public EmNet? NetOf(string pinPath)
    {
        var nodes = AllPins().ToList();
        var pin = nodes.FirstOrDefault(n => n.Path == pinPath);
        if (pin is null || pin.Net.Length == 0) return null;
        var on = nodes.Where(n => n.Net == pin.Net).ToList();
        return on.Count < 2 ? null : new EmNet(pin.Net, on, Netlist.WireColours.GetValueOrDefault(pin.Net));
    }

    /// <summary>Wires two pins together: the first joins the second's net, or both a new one.</summary>
    public void Connect(EmNode pin, EmNode other)
    {
        if (pin.Path == other.Path) throw new InvalidOperationException("A pin cannot be wired to itself.");
        var net = NetOf(other.Path)?.Name ?? NetOf(pin.Path)?.Name ?? FreeNet();
        Edit(() =>
        {
            SetNet(pin.Path, net);
            SetNet(other.Path, net);
        });
    }

    /// <summary>Takes a pin off its net.</summary>
    public void Disconnect(string pinPath)
    {
        var net = FreeNet();
        Edit(() => SetNet(pinPath, net));
    }

    /// <summary>Sets the colour a net's wire is drawn in.</summary>
    public void SetColour(EmNet net, int colour) => Edit(() => Netlist.WireColours[net.Name] = colour);

    /// <summary>What stops the circuit running (errors) or looks unmeant (warnings).</summary>
    public IReadOnlyList<EmIssue> Check()
    {
        var issues = new List<EmIssue>();
        foreach (var unknown in Netlist.Unknown)
            issues.Add(new EmIssue(unknown.Name, false, $"{unknown.Kind} is not a kind of part the circuit knows; it is kept as it is."));
        foreach (var (part, path) in Netlist.Walk())
        {
            if (part.Children.GroupBy(c => c.Name).FirstOrDefault(g => g.Count() > 1) is { } twice)
                issues.Add(new EmIssue(path, true, $"two parts inside it are called {twice.Key}."));
            if (part.Kind == "Cam")
            {
                try { ParsePattern(part.Pin(0)); }
                catch (FormatException e) { issues.Add(new EmIssue(path, true, e.Message)); }
            }
            if (part.Kind == "Reel" && !(int.TryParse(part.Pin(0), NumberStyles.None, CultureInfo.InvariantCulture, out var stops) && stops > 0))
                issues.Add(new EmIssue(path, true, "a reel needs its number of stops."));
            foreach (var pin in Pins(part))
            {
                if (pin.Net.Length == 0) issues.Add(new EmIssue(path, true, $"pin {pin.Pin} names no net."));
                else if (NetOf(pin.Path) is null) issues.Add(new EmIssue(path, false, $"pin {pin.Pin} is wired to nothing."));
            }
        }
        if (Netlist.Parts.GroupBy(p => p.Name).FirstOrDefault(g => g.Count() > 1) is { } clash)
            issues.Add(new EmIssue(string.Empty, true, $"two parts of the circuit are called {clash.Key}."));
        return issues;
    }

    /// <summary>The netlist as text; the edits count as saved from here.</summary>
    public byte[] Save()
    {
        Dirty = false;
        return Netlist.Write();
    }

    public void Undo() => Step(_undo, _redo);

    public void Redo() => Step(_redo, _undo);

    /// <summary>A circuit built from the netlist as it stands, to run.</summary>
    public EmCircuit Simulate() => new(Netlist);

    private void Step(Stack<byte[]> from, Stack<byte[]> to)
    {
        if (from.Count == 0) return;
        to.Push(Netlist.Write());
        Netlist = Restore(from.Pop());
        Dirty = true;
        Changed?.Invoke();
    }

    private static EmNetlist Restore(byte[] text) =>
        EmNetlist.LooksLikeNetlist(text) ? EmNetlist.Read(text) : new EmNetlist([], []);

    private void Edit(Action change)
    {
        _undo.Push(Netlist.Write());
        _redo.Clear();
        change();
        Dirty = true;
        Changed?.Invoke();
    }

    private IEnumerable<EmNode> AllPins() => Netlist.Walk().SelectMany(w => Pins(w.Part));

    private void SetNet(string pinPath, string net)
    {
        var cut = pinPath.LastIndexOf('.');
        if (cut < 0 || Find(pinPath[..cut]) is not { } part) return;
        var index = PinLabels(part.Kind).ToList().IndexOf(pinPath[(cut + 1)..]);
        if (index < 0) return;
        var arguments = part.Arguments.ToList();
        while (arguments.Count <= index) arguments.Add(new EmArgument(string.Empty, true));
        arguments[index] = new EmArgument(net, true);
        part.Arguments = arguments;
    }

    /// <summary>A net name no pin uses yet.</summary>
    private string FreeNet()
    {
        var used = AllPins().Select(n => n.Net).ToHashSet(StringComparer.Ordinal);
        var number = 1;
        while (used.Contains("N" + number.ToString(CultureInfo.InvariantCulture))) number++;
        return "N" + number.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The pins a part of <paramref name="kind"/> has, in the order its quoted arguments give their nets.</summary>
    private static IReadOnlyList<string> PinLabels(string kind) => kind switch
    {
        "Rail" => ["Pin"],
        "Fuse" or "Lamp" or "Bell" or "Relay" or "Meter" or "Solenoid" or "Counter" or "Motor" => ["Pin 1", "Pin 2"],
        "Contact" or "WiperContact" => ["Common", "NO", "NC"],
        _ => [],
    };
}
