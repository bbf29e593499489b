using System;
using System.Globalization;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Impact;

/// <summary>
/// Describes the layout's reel opto records for the profile's provenance.
/// </summary>
public static class ImpactReelOptos
{
    public static string Describe(FmlReelOptoProfile opto)
    {
        ArgumentNullException.ThrowIfNull(opto);
        return string.Create(CultureInfo.InvariantCulture,
            $"reel {opto.Reel} type {opto.OptoType} ({opto.IndexStart}, {opto.IndexEnd})") +
            (opto.Inverted ? " inverted" : string.Empty) +
            (opto.Steps != 96 ? $" {opto.Steps} steps" : string.Empty);
    }
}
