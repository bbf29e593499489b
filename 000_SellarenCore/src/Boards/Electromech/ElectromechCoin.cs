namespace Sellaren.Core.Boards.Electromech;

/// <summary>A coin an electromech takes: the switch it trips, what it is worth, and the solenoid that locks it out, where one does.</summary>
public sealed record ElectromechCoin(int Switch, int Pence)
{
    /// <summary>The lockout solenoid, or null where the coin has none.</summary>
    public int? Lockout { get; set; }
}

/// <summary>A payout of an electromech: the solenoid that fires it and what each coin it pays is worth.</summary>
public sealed record ElectromechPayout(int Solenoid, int Pence);
