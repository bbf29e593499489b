using System;
using System.Collections.Generic;
using System.Linq;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electromech;
using Sellaren.Core.Boards.Electromech.Netlist;

namespace Sellaren.Layout.Boards.Electromech;

/// <summary>
/// Carries an electromech profile over to a changed circuit.
///
/// An electromech's circuit is addressed by position. Switch 4 is the fourth input wired, 30p is
/// the 30p solenoid, reel 0 is the first drum, and the profile's coins, payouts, start switch and
/// reel stops all hang off those positions. Where the next .gam wires the same input is not
/// addressed by the same numbers, so the changed machine would have kept the old machine's
/// addresses against its own switches.
///
/// Each device is followed from the old circuit to the new one by its name: every input that keeps
/// its name, and every solenoid that keeps its name, keeps what the profile said about it.
/// </summary>
public static class ElectromechProfileRebind
{
    /// <summary>
    /// The profile to run with the new .gam <i>after</i>: what it had, with each switch and solenoid
    /// re-addressed through the names both circuits share, and one reel stop per reel of the new circuit.
    ///
    /// Whatever does not appear in the before list is new to this circuit, and is drafted from the
    /// circuit itself exactly as for a .gam that arrived with no profile at all, so a switch that
    /// was not wired yesterday is not left named after whichever switch sits in its old slot.
    /// </summary>
    public static ElectromechProfile Rebind(ElectromechProfile profile, byte[] before, byte[] after)
    {
        // A null profile is rejected up front; null circuits are left to EmNetlist.Read.
        ArgumentNullException.ThrowIfNull(profile, nameof(profile));

        EmNetlist was = EmNetlist.Read(before);
        EmNetlist now = EmNetlist.Read(after);
        List<string> oldSwitches = Names(was, "Switch");
        List<string> newSwitches = Names(now, "Switch");
        List<string> oldSolenoids = Names(was, "Solenoid");
        List<string> newSolenoids = Names(now, "Solenoid");
        // The draft is worked from the new circuit and supplies every fallback below: lockouts,
        // the start switch, and coins and payouts the old profile lacks.
        ElectromechProfile draft = ElectromechProfileGenerator.Generate(after);

        // A coin input that was wired yesterday and is not wired today is dropped rather than
        // resolved against the wrong slot. A wiring that has grown since is drafted and added, so
        // switching to a larger harness does not lose the coins whose inputs did not move.
        var coins = profile.Coins.Select(c =>
        {
            // A coin whose switch name is gone from the new circuit becomes null here and is
            // filtered out by OfType below.
            int? wired = Follow(c.Switch, oldSwitches, newSwitches);
            if (wired is null) return null;

            var moved = c with { Switch = wired.Value };
            int? lockout = Follow(c.Lockout, oldSolenoids, newSolenoids);
            // When the lockout solenoid cannot be followed, the draft's lockout for the same pence
            // is used. This stays null if the draft has no coin of that value.
            moved.Lockout = lockout
                            ?? draft.Coins.FirstOrDefault(d => d.Pence == c.Pence)?.Lockout;
            return moved;
        })
        .OfType<ElectromechCoin>()
        .ToList();
        // A draft coin is added only if no kept coin shares either its pence or its switch. A
        // match on either one keeps it out.
        coins.AddRange(draft.Coins.Where(d => coins.All(c => c.Pence != d.Pence && c.Switch != d.Switch)));

        List<ElectromechPayout> payouts = profile.Payouts
                                                 .Select(p => Follow(p.Solenoid, oldSolenoids, newSolenoids) is { } at
                                                                  ? p with { Solenoid = at } : null)
                                                 .OfType<ElectromechPayout>()
                                                 .ToList();
        // A draft payout is added only when no kept payout already sits on its solenoid.
        payouts.AddRange(draft.Payouts.Where(d => payouts.All(p => p.Solenoid != d.Solenoid)));

        int reels = now.Walk().Count(w => w.Part.Kind == "Reel");

        var rebound = profile with
        {
            NetlistSha1 = ElectromechProfile.Sha1(after),
            Coins = coins,
            Payouts = payouts
        };
        rebound.StartSwitch = Follow(profile.StartSwitch, oldSwitches, newSwitches) ?? draft.StartSwitch;
        // Reel stops are kept by position, padded with 0 or cut to the new count. Three old stops
        // against four reels gives [s0, s1, s2, 0].
        rebound.ReelStops = Enumerable.Range(0, reels)
                                      .Select(r => r < profile.ReelStops.Count ? profile.ReelStops[r] : 0)
                                      .ToList();
        return rebound;
    }

    /// <summary>
    /// A whole ProfileJson, not just its electromech block, with the rebound circuit in place of the
    /// old one and every other entry kept as it was. Without a readable document, a fresh ProfileJson
    /// is written for the rebound profile.
    /// </summary>
    public static string ProfileJson(string profileJson, string name, byte[] before, byte[] after)
    {
        // With no readable profile, one is drafted from the old circuit, so it is rebound like any
        // other.
        ElectromechProfile rebound = Rebind(
            ElectromechBoardSet.ReadProfile(profileJson) ?? ElectromechProfileGenerator.Generate(before),
            before, after);

        // Only a JSON object is patched. Its "electromech" entry is replaced and every other entry
        // is left as it was.
        if (!string.IsNullOrWhiteSpace(profileJson) && System.Text.Json.Nodes.JsonNode.Parse(profileJson) is System.Text.Json.Nodes.JsonObject document)
        {
            document["electromech"] = System.Text.Json.Nodes.JsonNode.Parse(rebound.ToJson());
            return document.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }

        return ElectromechBoardSet.ProfileJson(rebound, name);
    }

    /// <summary>The new circuit's address of the device the old circuit wired at this slot.</summary>
    private static int? Follow(int? index, List<string> before, List<string> after)
    {
        // IndexOf takes the first match, so a name wired twice in the new circuit always maps to
        // its lower slot.
        if (index is { } slot && slot >= 0 && slot < before.Count &&
            after.IndexOf(before[slot]) is { } at and >= 0) return at;
        return null;
    }

    private static List<string> Names(EmNetlist netlist, string kind) =>
        netlist.Parts.Where(p => p.Kind == kind).Select(p => p.Name).ToList();
}
