namespace Sellaren.Core.Boards.Pluto6.Autoplay;

/// <summary>Why a cabinet's autoplay stopped, or that it has not.</summary>
public enum AutoplayStopReason
{
    /// <summary>It runs on.</summary>
    None,

    /// <summary>The cabinet played the games it was asked to this activation.</summary>
    GameLimit,

    /// <summary>The cabinet's paid-out fell behind its target by the drift allowed.</summary>
    DriftLimit,

    /// <summary>No game completed for a minute while it was pressing buttons.</summary>
    Stuck,
}
