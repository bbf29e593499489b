namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>A switch inside the cabinet the operator works, apart from the player's buttons.</summary>
public enum OperatorSwitch
{
    /// <summary>The test switch: held through a reset, it puts the game into its test mode.</summary>
    TestMode,
    /// <summary>The refill key, held while the hopper is topped up.</summary>
    Refill,
    /// <summary>The cash door switch.</summary>
    CashDoor,
}

/// <summary>The input line each operator switch closes.</summary>
public sealed record OperatorSwitchMap
{
    /// <summary>The fleet's harness: test on port 6 bit 7, refill on port 6 bit 6, cash door on port 6 bit 4.</summary>
    public static OperatorSwitchMap Fleet { get; } = new()
    {
        TestMode = new CoinLine(6, 0x80),
        Refill = new CoinLine(6, 0x40),
        CashDoor = new CoinLine(6, 0x10),
    };

    public CoinLine? TestMode { get; init; }
    public CoinLine? Refill { get; init; }
    public CoinLine? CashDoor { get; init; }

    /// <summary>The line a switch closes, or null where the game has none.</summary>
    public CoinLine? LineFor(OperatorSwitch which) => which switch
    {
        OperatorSwitch.TestMode => TestMode,
        OperatorSwitch.Refill => Refill,
        OperatorSwitch.CashDoor => CashDoor,
        _ => null,
    };
}
