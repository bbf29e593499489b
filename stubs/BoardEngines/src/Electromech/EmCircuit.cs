// Stand-in: the circuit an electromech runs (see ElectromechBoard); it names the circuit's parts,
// holds its reels' travel and its switches' states, and simulates nothing: running it only counts
// ticks, so every load stays off, every motor at rest and no short is ever found.
using Sellaren.Core.Boards.Electromech.Netlist;

namespace Sellaren.Core.Boards.Electromech.Circuit;

/// <summary>An electromech's circuit as the machine is wired: its switches, reels, lamps and meters.</summary>
public sealed class EmCircuit
{
    private readonly IReadOnlyList<int> _restStops;
    private readonly bool[] _switchStates;

    public EmCircuit(EmNetlist netlist, IReadOnlyList<int>? reelStops = null)
    {
        ArgumentNullException.ThrowIfNull(netlist);
        Netlist = netlist;
        var parts = netlist.Walk().ToList();
        Switches = [.. parts.Where(p => p.Part.Kind == "Switch").Select((p, i) => new EmSwitch(i, p.Part.Name, p.Path))];
        Lamps = [.. parts.Where(p => p.Part.Kind == "Lamp").Select(p => p.Part)];
        Meters = [.. parts.Where(p => p.Part.Kind == "Meter").Select(p => p.Part)];
        Reels = [.. parts.Where(p => p.Part.Kind == "Reel").Select(p => new EmReelPart(p.Part, new EmReel(
            int.TryParse(p.Part.Pin(0), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var stops) && stops > 0 ? stops : 20), p.Path))];
        Loads = [.. parts.Where(p => p.Part.Kind is "Lamp" or "Bell" or "Solenoid" or "Relay" or "Motor" or "Meter" or "Counter")
            .Select(p => new EmLoad(p.Path, p.Part.Kind))];
        Relays = [.. Loads.Where(l => l.Kind == "Relay")];
        Motors = [.. Loads.Where(l => l.Kind == "Motor").Select(l => new EmMotor(l))];
        Counters = [.. parts.Where(p => p.Part.Kind is "Counter" or "Meter").Select(p => new EmCounter(p.Path))];
        _switchStates = new bool[Switches.Count];
        _restStops = reelStops ?? [];
        Rest();
    }

    public EmNetlist Netlist { get; }
    public IReadOnlyList<EmSwitch> Switches { get; }
    public IReadOnlyList<EmPart> Lamps { get; }
    public IReadOnlyList<EmPart> Meters { get; }
    public IReadOnlyList<EmReelPart> Reels { get; }
    public IReadOnlyList<EmLoad> Loads { get; }
    public IReadOnlyList<EmLoad> Relays { get; }
    public IReadOnlyList<EmMotor> Motors { get; }
    public IReadOnlyList<EmCounter> Counters { get; }
    public IReadOnlyList<EmShort> Shorts { get; } = [];
    public EmCircuitOptions Options { get; } = new(1000);

    /// <summary>Ticks run since the circuit was built.</summary>
    public long Ticks { get; private set; }

    /// <summary>Whether switch <paramref name="index"/> is closed.</summary>
    public bool Switch(int index) => _switchStates[index];

    /// <summary>Closes or opens switch <paramref name="index"/>.</summary>
    public void SetSwitch(int index, bool closed) => _switchStates[index] = closed;

    /// <summary>Runs the circuit on by <paramref name="ticks"/> ticks.</summary>
    public void Run(int ticks) => Ticks += Math.Max(0, ticks);

    /// <summary>Puts each reel back on its resting stop.</summary>
    public void Rest()
    {
        for (var i = 0; i < Reels.Count; i++)
            Reels[i].Reel.Travel = i < _restStops.Count ? _restStops[i] % Reels[i].Reel.Stops : 0;
    }
}

/// <summary>How finely the circuit's time runs.</summary>
public sealed record EmCircuitOptions(int TicksPerSecond);

/// <summary>A switch of the circuit: its number, its name and where it sits.</summary>
public sealed record EmSwitch(int Index, string Name, string Path);

/// <summary>A part the circuit powers, and whether it is powered now.</summary>
public sealed record EmLoad(string Path, string Kind)
{
    public bool On { get; set; }
}

/// <summary>A motor: its load and how far round its shaft is, in degrees.</summary>
public sealed record EmMotor(EmLoad Load)
{
    public double Angle { get; set; }
}

/// <summary>A counter or meter and how many times it has stepped.</summary>
public sealed record EmCounter(string Path)
{
    public long Operations { get; set; }
}

/// <summary>Two nets a closed path joins that must never meet.</summary>
public sealed record EmShort(string A, string B);

/// <summary>A reel of the circuit: the part that names it, the drum it turns and where it sits.</summary>
public sealed record EmReelPart(EmPart Part, EmReel Reel, string Path);

/// <summary>A reel drum: its stops and how far round it is, in stops.</summary>
public sealed class EmReel(int stops)
{
    public int Stops { get; } = stops;
    public double Travel { get; set; }

    /// <summary>Whether the drum is turning now.</summary>
    public bool Turning { get; set; }

    /// <summary>The stop the drum is nearest.</summary>
    public int NearestStop => ((int)Math.Round(Travel) % Stops + Stops) % Stops;
}
