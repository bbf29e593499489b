namespace Sellaren.Core.Sound;

/// <summary>The kinds of mechanical cabinet noise, each of which can be switched off on its own.</summary>
[Flags]
public enum MachineSoundKinds
{
    /// <summary>A coin dropping into the mech.</summary>
    CoinIn = 1 << 0,
    /// <summary>A refused coin falling back to the cup.</summary>
    CoinRejected = 1 << 1,
    /// <summary>The hopper motor running.</summary>
    HopperMotor = 1 << 2,
    /// <summary>A coin paid out into the tray.</summary>
    HopperCoin = 1 << 3,
    /// <summary>A payout slide releasing a pound or a token.</summary>
    PayoutHopper = 1 << 4,
    /// <summary>The reels turning.</summary>
    ReelSpin = 1 << 5,
    /// <summary>An electromechanical meter clicking.</summary>
    Meter = 1 << 6,
}
