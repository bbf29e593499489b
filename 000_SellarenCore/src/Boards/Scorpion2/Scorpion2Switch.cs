namespace Sellaren.Core.Boards.Scorpion2;

/// <summary>One switch of a Scorpion 2 board's matrix: its strobe and its bit.</summary>
public readonly record struct Scorpion2Switch(int Strobe, byte Mask)
{
    /// <summary>The switch input number <paramref name="input"/> closes: strobe <c>input / 8</c>, bit <c>input % 8</c>.</summary>
    public static Scorpion2Switch FromInput(int input)
        => input < 0 ? new(-1, 0) : new(input / 8, (byte)(1 << (input % 8)));

    /// <summary>The input number of the switch, or -1 for none.</summary>
    public int Input => Strobe < 0 || Mask == 0 ? -1 : Strobe * 8 + System.Numerics.BitOperations.TrailingZeroCount(Mask);
}
