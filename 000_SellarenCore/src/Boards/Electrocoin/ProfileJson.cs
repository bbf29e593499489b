using Sellaren.Core.Buttons;

namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// The hardware seam a newer profile names beside its historic fields: the ROM, lamps, buttons,
/// coins, reels and displays the layout editor offers for the game. A profile without it is read
/// with <see cref="Hardware"/> null.
/// </summary>
public sealed class ProfileJson
{
    public HardwareDto? Hardware { get; init; }

    /// <summary>The hardware the game's harness wires.</summary>
    public sealed class HardwareDto
    {
        public string Rom { get; init; } = string.Empty;
        /// <summary>How many lamp ports the board drives.</summary>
        public int LampPorts { get; init; }
        public LampDto[] Lamps { get; init; } = [];
        public ButtonDto[] Buttons { get; init; } = [];
        public CoinDto[] Coins { get; init; } = [];
        public ReelDto[] Reels { get; init; } = [];
        public DisplayDto[] Displays { get; init; } = [];
    }

    public sealed record LampDto(int Port, int Bit, string Name, string DefaultColour);

    public sealed record ButtonDto(CabinetButton Id, string DisplayName);

    /// <summary>A coin by its denomination's name, which a reader may not know.</summary>
    public sealed record CoinDto(string Denomination, string DisplayName);

    public sealed record ReelDto(int Index, string DisplayName);

    public sealed record DisplayDto(int Channel, int Digits, string Name);
}
