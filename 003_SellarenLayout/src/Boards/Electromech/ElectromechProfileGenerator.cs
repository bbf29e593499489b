using System.Globalization;
using Sellaren.Core.Boards.Electromech;
using Sellaren.Core.Boards.Electromech.Netlist;

namespace Sellaren.Layout.Boards.Electromech;

/// <summary>Drafts an electromech's profile from its circuit.</summary>
public static class ElectromechProfileGenerator
{
    /// <summary>
    /// A profile read off the netlist's names: a switch named for a coin ("10p", "£1") takes that
    /// coin, a solenoid named for one pays it out, or locks it out where its name says lockout;
    /// the switch named Start starts a game; every reel rests on stop 0.
    /// </summary>
    public static ElectromechProfile Generate(byte[] netlist)
    {
        var circuit = EmNetlist.Read(netlist);
        var switches = circuit.Walk().Where(w => w.Part.Kind == "Switch").Select(w => w.Part.Name).ToList();
        var solenoids = circuit.Walk().Where(w => w.Part.Kind == "Solenoid").Select(w => w.Part.Name).ToList();
        var reels = circuit.Walk().Count(w => w.Part.Kind == "Reel");

        var coins = new List<ElectromechCoin>();
        for (var i = 0; i < switches.Count; i++)
            if (Pence(switches[i]) is { } pence && coins.All(c => c.Pence != pence))
                coins.Add(new ElectromechCoin(i, pence));
        var payouts = new List<ElectromechPayout>();
        for (var i = 0; i < solenoids.Count; i++)
        {
            if (Pence(solenoids[i]) is not { } pence) continue;
            if (solenoids[i].Contains("lockout", StringComparison.OrdinalIgnoreCase))
            {
                if (coins.FirstOrDefault(c => c.Pence == pence) is { } coin) coin.Lockout = i;
            }
            else
            {
                payouts.Add(new ElectromechPayout(i, pence));
            }
        }
        var start = switches.FindIndex(s => s.Equals("start", StringComparison.OrdinalIgnoreCase));
        return new ElectromechProfile
        {
            NetlistSha1 = ElectromechProfile.Sha1(netlist),
            Coins = coins,
            Payouts = payouts,
            StartSwitch = start >= 0 ? start : null,
            ReelStops = [.. Enumerable.Repeat(0, reels)],
            Provenance = "drafted from the circuit's names: coins and payouts from parts named for their coin, the start switch named Start",
        };
    }

    // "10p" is 10; "£1" and "1pound" are 100; anything else names no coin.
    private static int? Pence(string name)
    {
        var digits = new string(name.SkipWhile(c => !char.IsAsciiDigit(c)).TakeWhile(char.IsAsciiDigit).ToArray());
        if (digits.Length == 0 || !int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value <= 0) return null;
        if (name.Contains('£') || name.Contains("pound", StringComparison.OrdinalIgnoreCase)) return value * 100;
        return name.Contains(digits + "p", StringComparison.OrdinalIgnoreCase) ? value : null;
    }
}
