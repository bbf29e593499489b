namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>The switch line a coin closes: an input port and the bit (mask) within it.</summary>
/// <param name="Port">The input port, 0 to 7.</param>
/// <param name="BitMask">The line's bit within the port.</param>
public sealed record CoinLine(int Port, byte BitMask);
