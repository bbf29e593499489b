namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// How a machine is built beyond its ROM and profile: the seed its random sources start from, and
/// whether the desk has granted the 043 PROM that lets a game stop two reels on the same stitch.
/// </summary>
public sealed record ElectrocoinBoardOptions
{
    /// <summary>The nine-stitch default, seeded from the clock.</summary>
    public static ElectrocoinBoardOptions Default { get; } = new();

    /// <summary>The seed the machine's random sources start from; null seeds them from the clock.</summary>
    public uint? Seed { get; init; }

    /// <summary>Whether the 043 PROM grant is fitted (the reel count charter).</summary>
    public bool SameStitchPromGranted { get; init; }

    /// <summary>Default options with a fixed seed, so a run can be repeated.</summary>
    public static ElectrocoinBoardOptions Seeded(uint seed) => new() { Seed = seed };
}
