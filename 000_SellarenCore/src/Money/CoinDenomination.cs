namespace Sellaren.Core.Money;

/// <summary>
/// A coin a cabinet takes or pays. A sterling coin's number is its value in
/// pence; tokens and foreign coins are numbered apart, and
/// <see cref="CoinDenominations.Pence"/> gives every coin's value.
/// </summary>
public enum CoinDenomination
{
    OnePenny = 1,
    TwoPence = 2,
    FivePence = 5,
    TenPence = 10,
    TwentyPence = 20,
    FiftyPence = 50,
    Pound = 100,
    TwoPounds = 200,

    /// <summary>A £1.50 token.</summary>
    P150 = 1150,
    /// <summary>A £2 token.</summary>
    P200 = 1200,

    /// <summary>A one-guilder coin.</summary>
    Guilder1 = 2100,
    /// <summary>A two-and-a-half-guilder coin.</summary>
    Guilder2_50 = 2250,
    /// <summary>A five-guilder coin.</summary>
    Guilder5 = 2500,
    /// <summary>A one-mark coin.</summary>
    Mark1 = 3100,
    /// <summary>A two-mark coin.</summary>
    Mark2 = 3200,
    /// <summary>A five-mark coin.</summary>
    Mark5 = 3500,
}
