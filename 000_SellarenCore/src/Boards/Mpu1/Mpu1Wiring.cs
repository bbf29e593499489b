namespace Sellaren.Core.Boards.Mpu1;

/// <summary>How an MPU1 game's cabinet wires its triacs and switches.</summary>
public enum Mpu1Wiring
{
    /// <summary>The triac wiring of the stock cabinets.</summary>
    LeisureGames,

    /// <summary>The multipick cabinets, whose switches are read in banks.</summary>
    MultipickBanked,
}
