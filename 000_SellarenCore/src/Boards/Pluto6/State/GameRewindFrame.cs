namespace Sellaren.Core.Boards.Pluto6.State;

/// <summary>One game boundary a single board can be rewound to.</summary>
/// <param name="Id">The frame's number, unique within its buffer.</param>
/// <param name="GameNumber">The game the boundary closed.</param>
/// <param name="CapturedAt">When it was captured.</param>
/// <param name="CreditPence">The credit the machine held then.</param>
/// <param name="BankPence">The bank the machine held then.</param>
public sealed record GameRewindFrame(long Id, int GameNumber, DateTimeOffset CapturedAt, long CreditPence, long BankPence);
