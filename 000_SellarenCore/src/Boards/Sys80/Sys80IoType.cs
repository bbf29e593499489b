namespace Sellaren.Core.Boards.Sys80;

/// <summary>What one output of a System 80 board drives, as the game's output table codes it.</summary>
public enum Sys80IoType : byte
{
    /// <summary>Nothing is wired to the output.</summary>
    None = 0,

    /// <summary>A lamp.</summary>
    Lamp = 1,

    /// <summary>An electromechanical meter.</summary>
    Meter = 2,

    /// <summary>A payout triac.</summary>
    Payout = 3,

    /// <summary>A reel coil.</summary>
    Reel = 4,
}
