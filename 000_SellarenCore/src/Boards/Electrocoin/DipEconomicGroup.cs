namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// A bank of DIP switches that together set one thing on a game whose plan is not the standard one:
/// the switches, and the value each setting of them names. The first switch listed is the low bit
/// of the setting.
/// </summary>
public sealed record DipEconomicGroup
{
    /// <summary>The bank's heading.</summary>
    public string Header { get; init; } = string.Empty;

    /// <summary>The switches, 1 to 8, low bit first.</summary>
    public IReadOnlyList<int> Switches { get; init; } = [];

    /// <summary>What the value is a value of ("Cost of game").</summary>
    public string? ValueCaption { get; init; }

    /// <summary>The value each setting names, indexed by the setting.</summary>
    public IReadOnlyList<string> Values { get; init; } = [];

    /// <summary>The value the switches set now, or null where the bank names none for it.</summary>
    public string? DecodeValue(DipSwitches switches)
    {
        ArgumentNullException.ThrowIfNull(switches);
        int setting = 0;
        for (int i = 0; i < Switches.Count; i++)
        {
            int n = Switches[i];
            if (n is >= 1 and <= 8 && switches.IsOn(n)) setting |= 1 << i;
        }
        return setting < Values.Count ? Values[setting] : null;
    }
}
