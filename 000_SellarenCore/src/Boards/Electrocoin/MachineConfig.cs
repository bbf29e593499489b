using System.Globalization;
using System.Text.RegularExpressions;

namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>One way a game can be set up on its DIP switches: the stake and the jackpot it plays for.</summary>
/// <param name="Dip">The DIP byte that sets the game up this way.</param>
/// <param name="StakeLabel">The price of a game, as the plan prints it ("10p").</param>
/// <param name="JackpotLabel">The prize structure's jackpot, as the plan prints it ("£10").</param>
/// <param name="JackpotPounds">The prize structure's top award, in pounds; 0 where it has none.</param>
public sealed partial record MachineConfig(byte Dip, string StakeLabel, string JackpotLabel, int JackpotPounds)
{
    /// <summary>
    /// The pence a money label names: "10p" is 10, "£1" is 100, "£1.50" is 150, and "2 for 10p"
    /// takes the last amount in it. A label naming no amount is 0.
    /// </summary>
    public static int ParsePence(string? label)
    {
        if (string.IsNullOrWhiteSpace(label)) return 0;
        var amounts = MoneyPattern().Matches(label);
        if (amounts.Count == 0) return 0;
        var last = amounts[^1];
        return last.Groups["pounds"].Success
            ? (int)Math.Round(decimal.Parse(last.Groups["pounds"].Value, CultureInfo.InvariantCulture) * 100m)
            : int.Parse(last.Groups["pence"].Value, CultureInfo.InvariantCulture);
    }

    [GeneratedRegex(@"£(?<pounds>\d+(\.\d+)?)|(?<pence>\d+)\s*p\b", RegexOptions.IgnoreCase)]
    private static partial Regex MoneyPattern();
}
