// Stand-in: an electromechanical machine's circuit as its relay logic would run it is an engine this
// project does not rebuild. This circuit lays out the netlist's inputs, solenoids and reels in the
// order the netlist wires them and keeps their state - which switches are closed, which solenoids
// energised, how far each reel has travelled - without running any relay logic between them.
using Sellaren.Core.Boards.Electromech.Netlist;

namespace Sellaren.Core.Boards.Electromech.Circuit;

/// <summary>A switch of the circuit: one of its inputs.</summary>
public sealed class EmSwitch(EmPart part)
{
    public EmPart Part { get; } = part;
    public string Name => Part.Name;
    public bool Closed { get; set; }
}

/// <summary>A solenoid of the circuit: one of its outputs.</summary>
public sealed class EmSolenoid(EmPart part)
{
    public EmPart Part { get; } = part;
    public string Name => Part.Name;
    public bool Energised { get; set; }
}

/// <summary>A reel drum: its stops and how far it has travelled round, in stops.</summary>
public sealed class EmReel(int stops)
{
    public int Stops { get; } = Math.Max(1, stops);

    private double _travel;

    /// <summary>Travel round the drum, in stops, 0 up to <see cref="Stops"/>.</summary>
    public double Travel
    {
        get => _travel;
        set => _travel = ((value % Stops) + Stops) % Stops;
    }
}

/// <summary>A reel part with its drum.</summary>
public sealed record EmReelDrive(EmPart Part, EmReel Reel);

/// <summary>The circuit a netlist wires: its switches, solenoids and reels, each in netlist order.</summary>
public sealed class EmCircuit
{
    /// <summary>Stops on a reel whose part names none.</summary>
    public const int DefaultStops = 20;

    public EmCircuit(EmNetlist netlist, IReadOnlyList<int>? reelStops = null)
    {
        Netlist = netlist ?? throw new ArgumentNullException(nameof(netlist));
        var parts = netlist.Parts;
        Switches = [.. parts.Where(p => p.Kind == "Switch").Select(p => new EmSwitch(p))];
        Solenoids = [.. parts.Where(p => p.Kind == "Solenoid").Select(p => new EmSolenoid(p))];
        Reels = [.. parts.Where(p => p.Kind == "Reel").Select((p, i) => new EmReelDrive(p, new EmReel(
            reelStops is not null && i < reelStops.Count && reelStops[i] > 0 ? reelStops[i] : p.Number("stops") ?? DefaultStops)))];
        Meters = [.. parts.Where(p => p.Kind == "Meter")];
    }

    public EmNetlist Netlist { get; }
    public IReadOnlyList<EmSwitch> Switches { get; }
    public IReadOnlyList<EmSolenoid> Solenoids { get; }
    public IReadOnlyList<EmReelDrive> Reels { get; }
    public IReadOnlyList<EmPart> Meters { get; }

    /// <summary>Opens every switch and de-energises every solenoid, as power-on leaves them; the reels stay where they are.</summary>
    public void PowerOn()
    {
        foreach (var s in Switches) s.Closed = false;
        foreach (var s in Solenoids) s.Energised = false;
    }
}
