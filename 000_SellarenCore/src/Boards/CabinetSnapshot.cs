namespace Sellaren.Core.Boards;

/// <summary>
/// What a board shows at one moment: its lamp port bytes, its segment bytes, its alpha display
/// and the position of each reel.
/// </summary>
/// <param name="Cycles">The board's cycle count when the snapshot was taken.</param>
/// <param name="Lamps">The lamp ports, eight lamps a byte; lamp <c>n</c> is bit <c>n % 8</c> of
/// byte <c>n / 8</c>.</param>
/// <param name="Leds">The segment display bytes, one a digit.</param>
/// <param name="AlphaText">The alpha display's message.</param>
/// <param name="AlphaDuty">The alpha display's brightness, 0 (dark) to 31 (full).</param>
/// <param name="ReelPositions">Each reel's step position.</param>
/// <param name="LampStrobe">The lamp strobe the board last drove.</param>
/// <param name="DigitStrobe">The segment digit the board last drove.</param>
public sealed record CabinetSnapshot(
    long Cycles,
    byte[] Lamps,
    byte[] Leds,
    string AlphaText,
    int AlphaDuty,
    int[] ReelPositions,
    int LampStrobe = 0,
    int DigitStrobe = 0)
{
    /// <summary>Each lamp's level, 0 to 255, where the board dims its lamps; null where lamps
    /// are only on or off.</summary>
    public byte[]? LampLevels { get; init; }

    /// <summary>Each LED's colour as <c>0x00RRGGBB</c>, where the board has colour LEDs.</summary>
    public int[]? LedColours { get; init; }

    /// <summary>Coins each hopper has paid, where the board reports them per hopper.</summary>
    public long[]? HopperCoinsPaid { get; init; }

    /// <summary>The dot-matrix display's columns, one byte of dots a column.</summary>
    public byte[] DotColumns { get; init; } = [];

    /// <summary>The dot alpha display's column store.</summary>
    public byte[] DotAlphaColumns { get; init; } = [];

    /// <summary>The dot alpha display's brightness step.</summary>
    public int DotAlphaBrightness { get; init; }

    /// <summary>The board's dot grids, in the order the layout numbers them.</summary>
    public IReadOnlyList<DotGridState> DotGrids { get; init; } = [];

    /// <summary>Whether lamp <paramref name="index"/> is lit; lamps past the ports are off.</summary>
    public bool Lamp(int index)
        => index >= 0 && index / 8 < Lamps.Length && (Lamps[index / 8] & (1 << (index % 8))) != 0;

    /// <summary>
    /// LED <paramref name="led"/>'s colour as <c>0x00RRGGBB</c>. Without colours, a lit LED reads
    /// -1 (lit, no colour) and a dark one 0; so does any LED past the list.
    /// </summary>
    public int LedColour(int led)
    {
        if (led < 0) return 0;
        if (LedColours is { } colours) return led < colours.Length ? colours[led] : 0;
        return Lamp(led) ? -1 : 0;
    }
}
