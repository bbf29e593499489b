using System.Globalization;
using System.Text.RegularExpressions;
using Sellaren.Core.Boards.Electromech;
using Sellaren.Core.Boards.Electromech.Circuit;
using Sellaren.Core.Boards.Electromech.Netlist;

namespace Sellaren.Layout.Boards.Electromech;

/// <summary>
/// Drafts an electromech profile from the circuit alone, by its parts' names: a switch named for a
/// coin ("10p", "£1") takes that coin, a solenoid named for a payout or slide of a value pays it, a
/// lockout solenoid of a coin's value locks that coin out, and the switch named "start" starts a game.
/// </summary>
public static partial class ElectromechProfileGenerator
{
    /// <summary>The profile the circuit's names give.</summary>
    /// <exception cref="InvalidDataException">The image is not a netlist.</exception>
    public static ElectromechProfile Generate(byte[] netlist)
    {
        ArgumentNullException.ThrowIfNull(netlist);
        var circuit = new EmCircuit(EmNetlist.Read(netlist));
        var switches = circuit.Switches.Select(s => s.Name).ToList();
        var solenoids = circuit.Solenoids.Select(s => s.Name).ToList();

        var coins = new List<ElectromechCoin>();
        for (int i = 0; i < switches.Count; i++)
        {
            if (Pence(switches[i]) is not int pence || coins.Any(c => c.Pence == pence)) continue;
            int lockout = solenoids.FindIndex(s => s.Contains("lockout", StringComparison.OrdinalIgnoreCase) && Pence(s) == pence);
            if (lockout < 0) lockout = solenoids.FindIndex(s => s.Contains("lockout", StringComparison.OrdinalIgnoreCase) && Pence(s) is null);
            coins.Add(new ElectromechCoin(pence, i) { Lockout = lockout >= 0 ? lockout : null });
        }

        var payouts = new List<ElectromechPayout>();
        for (int i = 0; i < solenoids.Count; i++)
        {
            if (PayoutWord().IsMatch(solenoids[i]) && Pence(solenoids[i]) is int pence)
                payouts.Add(new ElectromechPayout(i, pence));
        }

        int start = switches.FindIndex(s => s.Contains("start", StringComparison.OrdinalIgnoreCase));
        return new ElectromechProfile
        {
            NetlistSha1 = ElectromechProfile.Sha1(netlist),
            StartSwitch = start >= 0 ? start : null,
            Coins = coins,
            Payouts = payouts,
            ReelStops = [.. circuit.Reels.Select(r => r.Reel.Stops)],
            Provenance = "drafted from the circuit's part names",
        };
    }

    /// <summary>The money a name names ("10p" is 10, "£1" is 100), or null.</summary>
    private static int? Pence(string name)
    {
        var match = Money().Match(name);
        if (!match.Success) return null;
        return match.Groups["pounds"].Success
            ? (int)Math.Round(decimal.Parse(match.Groups["pounds"].Value, CultureInfo.InvariantCulture) * 100m)
            : int.Parse(match.Groups["pence"].Value, CultureInfo.InvariantCulture);
    }

    [GeneratedRegex(@"£(?<pounds>\d+(\.\d+)?)|(?<pence>\d+)\s*p\b", RegexOptions.IgnoreCase)]
    private static partial Regex Money();

    [GeneratedRegex(@"pay|slide|tube|hopper", RegexOptions.IgnoreCase)]
    private static partial Regex PayoutWord();
}
