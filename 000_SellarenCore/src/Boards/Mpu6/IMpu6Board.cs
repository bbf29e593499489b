using Sellaren.Core.Chips.CcTalk;

namespace Sellaren.Core.Boards.Mpu6;

/// <summary>What an MPU6's autoplay and money readers reach on the board: its chip-select 1 memory and its ccTalk buses.</summary>
public interface IMpu6Board : IBoard
{
    /// <summary>The battery-backed memory on chip select 1, which the game's money lives in.</summary>
    Span<byte> Cs1 { get; }

    /// <summary>The board's ccTalk buses, by number; a bus not fitted is null.</summary>
    IReadOnlyList<CcTalkBus?> CcTalkBuses { get; }
}
