namespace Sellaren.Core.Boards.Sru;

/// <summary>
/// Which of an SRU board's outputs drive what: the meters, the display strobe, the cash and token
/// payouts and the coin lockouts. An output of -1 is not wired.
/// </summary>
public sealed record SruOutputMap
{
    /// <summary>The meter outputs, in meter order.</summary>
    public IReadOnlyList<int> Meters { get; init; } = [];

    /// <summary>The output that strobes the display.</summary>
    public int Display { get; init; } = -1;

    public int PayoutCash { get; init; } = -1;
    public int PayoutToken { get; init; } = -1;

    /// <summary>The output that locks the coin mech out.</summary>
    public int Lockout { get; init; } = -1;

    /// <summary>The output that locks out the 50p coin alone.</summary>
    public int Lockout50p { get; init; } = -1;

    /// <summary>Whether the game drives the extra lamp bank.</summary>
    public bool ExtraLamps { get; init; }
}
