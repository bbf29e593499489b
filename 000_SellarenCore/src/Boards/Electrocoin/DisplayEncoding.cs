namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>How a game drives its credit and bank displays.</summary>
public enum DisplayEncoding
{
    /// <summary>Seven-segment digits, one byte a digit.</summary>
    SevenSegment,
    /// <summary>Sixteen-segment starburst characters, multiplexed two bytes a character.</summary>
    Starburst,
}
