// Stand-in: the circuit an electromech runs (see ElectromechBoard); it names the circuit's parts and
// holds its reels' travel, and simulates nothing.
using Sellaren.Core.Boards.Electromech.Netlist;

namespace Sellaren.Core.Boards.Electromech.Circuit;

/// <summary>An electromech's circuit as the machine is wired: its switches, reels, lamps and meters.</summary>
public sealed class EmCircuit
{
    private readonly IReadOnlyList<int> _restStops;

    public EmCircuit(EmNetlist netlist, IReadOnlyList<int>? reelStops = null)
    {
        ArgumentNullException.ThrowIfNull(netlist);
        Netlist = netlist;
        var parts = netlist.Walk().Select(w => w.Part).ToList();
        Switches = [.. parts.Where(p => p.Kind == "Switch")];
        Lamps = [.. parts.Where(p => p.Kind == "Lamp")];
        Meters = [.. parts.Where(p => p.Kind == "Meter")];
        Reels = [.. parts.Where(p => p.Kind == "Reel").Select(p => new EmReelPart(p, new EmReel(
            int.TryParse(p.Pin(0), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var stops) && stops > 0 ? stops : 20)))];
        _restStops = reelStops ?? [];
        Rest();
    }

    public EmNetlist Netlist { get; }
    public IReadOnlyList<EmPart> Switches { get; }
    public IReadOnlyList<EmPart> Lamps { get; }
    public IReadOnlyList<EmPart> Meters { get; }
    public IReadOnlyList<EmReelPart> Reels { get; }

    /// <summary>Puts each reel back on its resting stop.</summary>
    public void Rest()
    {
        for (var i = 0; i < Reels.Count; i++)
            Reels[i].Reel.Travel = i < _restStops.Count ? _restStops[i] % Reels[i].Reel.Stops : 0;
    }
}

/// <summary>A reel of the circuit: the part that names it and the drum it turns.</summary>
public sealed record EmReelPart(EmPart Part, EmReel Reel);

/// <summary>A reel drum: its stops and how far round it is, in stops.</summary>
public sealed class EmReel(int stops)
{
    public int Stops { get; } = stops;
    public double Travel { get; set; }
}
