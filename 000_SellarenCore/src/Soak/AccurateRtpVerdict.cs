namespace Sellaren.Core.Soak;

/// <summary>The verdict of a multi-seed return-to-player run.</summary>
public enum AccurateRtpVerdict
{
    /// <summary>The mean return is within tolerance of the target.</summary>
    OnTarget,
    /// <summary>Too few seeds were usable to say.</summary>
    Inconclusive,
    /// <summary>The mean return is outside tolerance of the target.</summary>
    RtpMiss,
}
