namespace Sellaren.Core.Punters;

/// <summary>How the punters on a floor behave: how many play at once, how fast, and what each brings and will stand.</summary>
public sealed class PuntersConfig
{
    /// <summary>How many punters play at once.</summary>
    public int ActivePunters { get; set; } = 4;

    /// <summary>How fast the machines run, as a multiple of real time; 0 runs them flat out.</summary>
    public double SpeedMultiplier { get; set; } = 1;

    /// <summary>Board time a machine runs before its first punter sits down.</summary>
    public long WarmupMs { get; set; } = 5_000;

    /// <summary>The fewest and most coins a punter brings.</summary>
    public int MinBankrollCoins { get; set; } = 5;
    public int MaxBankrollCoins { get; set; } = 30;

    /// <summary>The fewest and most games a punter plays before walking away.</summary>
    public int MinPatienceSpins { get; set; } = 10;
    public int MaxPatienceSpins { get; set; } = 80;

    /// <summary>Board time a machine is given to settle its money once the punter stops.</summary>
    public long CleanOutTimeoutMs { get; set; } = 30_000;
}
