using Sellaren.Core.Boards.Pluto6;
using Sellaren.Core.Boards.Pluto6.Devices;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>What a board is built with, once a layout's plug fitment is laid over the program's own.</summary>
public static class PlugFitmentResolver
{
    /// <summary>
    /// The plugs: each key the fitment names, the rest as <paramref name="recorded"/> has them
    /// (or the program fallback where nothing is recorded). With no key named, the recorded plugs
    /// stand as they are.
    /// </summary>
    public static CabinetPlugs? Plugs(PlugFitmentOverride? fitment, CabinetPlugs? recorded)
    {
        if (fitment is not { PercentageKey: not null } and not { StakeKey: not null } and not { JackpotKey: not null })
        {
            return recorded;
        }

        var basis = recorded ?? CabinetPlugs.ProgramFallback;
        return new CabinetPlugs(fitment.PercentageKey ?? basis.PercentageKey, fitment.StakeKey ?? basis.StakeKey,
            fitment.JackpotKey ?? basis.JackpotKey);
    }

    /// <summary>The DIL switches the fitment sets; null where it leaves them to the board.</summary>
    public static CabinetDilSwitches? Dils(PlugFitmentOverride? fitment)
        => fitment?.DilBits is { } bits ? new CabinetDilSwitches(bits) : null;

    /// <summary>The cabinet-type strap the fitment names (<c>low</c>, <c>high</c> or <c>undriven</c>, any case); none otherwise.</summary>
    public static CabinetStrapOverride Strap(PlugFitmentOverride? fitment) => fitment?.CabinetStrap?.ToLowerInvariant() switch
    {
        "low" => CabinetStrapOverride.Low,
        "high" => CabinetStrapOverride.High,
        "undriven" => CabinetStrapOverride.Undriven,
        _ => CabinetStrapOverride.None,
    };
}
