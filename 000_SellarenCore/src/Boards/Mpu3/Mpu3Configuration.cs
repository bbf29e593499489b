using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Mpu3;

/// <summary>What an MPU3 board is built with: its program, its reels, its switches and what is fitted to it.</summary>
public sealed record Mpu3Configuration
{
    /// <summary>The program ROM image.</summary>
    public required IReadOnlyList<byte[]> ProgramRom { get; init; }

    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; }

    public Mpu3AuxPort AuxPort { get; init; }
    public ushort? CharacteriserAddress { get; init; }
    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }

    public int Dip1 { get; init; }
    public int Dip2 { get; init; }
    public IReadOnlyList<int> CoinInputs { get; init; } = [];
    /// <summary>The coin lines and what each coin is worth.</summary>
    public IReadOnlyList<(int Input, int Pence)> Coins { get; init; } = [];

    public int? MeterSenseInput { get; init; }
    public IReadOnlyList<int> SlidePence { get; init; } = [];
    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    /// <summary>The devices fitted; null for the board's defaults.</summary>
    public BoardFitment? Fitment { get; init; }
}
