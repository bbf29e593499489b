using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mpu2;

namespace Sellaren.Layout.Boards.Mpu2;

/// <summary>
/// The autoplay tuning of an MPU2 game: where its credits and bank are in RAM and how they
/// are coded, its buttons, the coins it counts and the price of a play.
/// </summary>
public sealed record Mpu2AutoplayProfile
{
    /// <summary>The RAM addresses of the credits counter.</summary>
    public required IReadOnlyList<ushort> Credit { get; init; }

    /// <summary>The RAM addresses of the bank.</summary>
    public required IReadOnlyList<ushort> Bank { get; init; }

    /// <summary>How many bytes the credit counter is coded over.</summary>
    public int CellBytes { get; init; } = 2;

    /// <summary>True when the credit counter is stored in packed BCD.</summary>
    public bool Bcd { get; init; }

    /// <summary>How many bytes the bank is coded over, when it differs from the credits.</summary>
    public int? BankCellBytes { get; init; }

    /// <summary>True when the bank is coded differently from the credit field.</summary>
    public bool? BankBcd { get; init; }

    /// <summary>What one unit of the credit counter is worth in pence.</summary>
    public int CreditUnitPence { get; init; } = 1;
    /// <summary>What one unit of the bank is worth in pence.</summary>
    public int BankUnitPence { get; init; } = 1;

    /// <summary>The start button.</summary>
    public required int Start { get; init; }
    /// <summary>The hold buttons.</summary>
    public required IReadOnlyList<int> Holds { get; init; }
    /// <summary>Collect, or -1 for a game without one.</summary>
    public int Collect { get; init; } = -1;
    /// <summary>Any other buttons, or null.</summary>
    public IReadOnlyList<int>? Other { get; init; }
    /// <summary>The slide values in pence, or null.</summary>
    public IReadOnlyList<int>? SlidePence { get; init; }

    /// <summary>The coins the game counts, as a line index and a pence value each.</summary>
    public required IReadOnlyList<Mpu2CoinProfile> Coins { get; init; }

    /// <summary>The price of one play, in pence.</summary>
    public required int PriceOfPlay { get; init; }

    /// <summary>The profile as the runtime map.</summary>
    public Mpu2AutoplayMap ToMap() => new()
    {
        Credit = [.. Credit.Select(a => new AutoplayRamCell(a, CreditUnitPence, CellBytes, Bcd))],
        Bank = [.. Bank.Select(a => new AutoplayRamCell(a, BankUnitPence,
            BankCellBytes ?? CellBytes, BankBcd ?? Bcd))],
        Start = Start,
        Holds = [.. Holds],
        Collect = Collect,
        OtherButtons = [.. Other ?? []],
        Coins = [.. Coins.Select(c => ((byte)(1 << c.Line), c.Pence))],
        PriceOfPlayPence = PriceOfPlay,
    };
}

/// <summary>One coin line and what a pulse on it is worth.</summary>
public sealed record Mpu2CoinProfile(int Line, int Pence);
