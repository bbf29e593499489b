namespace Sellaren.Core.Money;

/// <summary>The currency a machine's money is counted in.</summary>
public enum MoneyCurrency
{
    /// <summary>Pounds and pence.</summary>
    GBP,
    /// <summary>Dutch guilders and cents.</summary>
    NLG,
    /// <summary>German marks and pfennigs.</summary>
    DEM,
}
