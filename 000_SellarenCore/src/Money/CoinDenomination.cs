namespace Sellaren.Core.Money;

/// <summary>
/// A coin a cabinet takes or pays. A sterling coin's number is its value in
/// pence; tokens and foreign coins are numbered apart, and
/// <see cref="CoinDenominations.Pence"/> gives every coin's value.
/// </summary>
/// <remarks>
/// Boards name the same coin in their own words ("Pence10", "TenP",
/// "Standard10Pence"), so those words are kept as other names of the coin
/// they are.
/// </remarks>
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

    Pence1 = OnePenny,
    Pence2 = TwoPence,

    Five = FivePence,
    Pence5 = FivePence,
    Penny5 = FivePence,
    Penny = FivePence,
    Coin5p = FivePence,
    FiveP = FivePence,
    P5 = FivePence,
    C5p = FivePence,
    CoinSwitch5p = FivePence,
    Hidden5Pence = FivePence,
    GetFivePence = FivePence,
    FiveLineO = FivePence,
    Pound5 = FivePence,

    Ten = TenPence,
    Pence10 = TenPence,
    Penny10 = TenPence,
    Coin10p = TenPence,
    TenP = TenPence,
    P10 = TenPence,
    C10p = TenPence,
    Standard10Pence = TenPence,
    GetTenPence = TenPence,
    NewPence = TenPence,
    Gbp10 = TenPence,
    BEuro10 = TenPence,

    Twenty = TwentyPence,
    Pence20 = TwentyPence,
    Penny20 = TwentyPence,
    Coin20p = TwentyPence,
    TwentyP = TwentyPence,
    P20 = TwentyPence,
    C20p = TwentyPence,
    Standard20Pence = TwentyPence,
    GetTwentyPence = TwentyPence,
    Florin = TwentyPence,
    Pound2 = TwentyPence,
    BEuro20 = TwentyPence,

    Fifty = FiftyPence,
    Pence50 = FiftyPence,
    Penny50 = FiftyPence,
    Coin50p = FiftyPence,
    FiftyP = FiftyPence,
    P50 = FiftyPence,
    C50p = FiftyPence,
    Standard50Pence = FiftyPence,
    GetFiftyPence = FiftyPence,
    HalfCrown = FiftyPence,
    Pound50 = FiftyPence,

    OnePound = Pound,
    Pound1 = Pound,
    PoundCoin = Pound,
    Hundred = Pound,
    Coin1 = Pound,
    Coin100p = Pound,
    C1 = Pound,
    P100 = Pound,
    Standard1Pound = Pound,
    GetOnePound = Pound,
    Pound10 = Pound,
    OneEuro = Pound,
    Euro1 = Pound,
    BPound1 = Pound,

    TwoPound = TwoPounds,
    Pound2Coin = TwoPounds,
    TwoHundred = TwoPounds,
    Coin2 = TwoPounds,
    Coin200p = TwoPounds,
    C2 = TwoPounds,
    Standard2Pound = TwoPounds,
    GetTwoPounds = TwoPounds,
    Pound20 = TwoPounds,
    TwoEuro = TwoPounds,
    Euro2 = TwoPounds,
}
