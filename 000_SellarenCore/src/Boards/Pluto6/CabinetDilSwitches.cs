namespace Sellaren.Core.Boards.Pluto6;

/// <summary>
/// The board's two banks of eight DIL switches. Bank 1 switch 1 is bit 0 of
/// <see cref="ToBits"/>, bank 2 switch 8 is bit 15.
/// </summary>
public sealed record CabinetDilSwitches
{
    private readonly int _bits;

    /// <summary>Every switch off.</summary>
    public CabinetDilSwitches()
    {
    }

    /// <summary>The switches <paramref name="bits"/> packs, as <see cref="ToBits"/> gives them.</summary>
    public CabinetDilSwitches(int bits) => _bits = bits & 0xFFFF;

    /// <summary>What the cabinet's documentation says a switch does, where it says so.</summary>
    /// <param name="Bank">The bank, 1 or 2.</param>
    /// <param name="Number">The switch, 1 to 8.</param>
    public sealed record Meaning(int Bank, int Number, string OnMeaning, string OffMeaning);

    /// <summary>
    /// The switches with a documented meaning. The switches are the game program's to read, and
    /// no program's reading is recorded here, so the list is empty: every switch reads On or Off.
    /// </summary>
    public static IReadOnlyList<Meaning> Meanings { get; } = [];

    /// <summary>Whether switch <paramref name="number"/> of <paramref name="bank"/> is on.</summary>
    public bool IsOn(int bank, int number) => (_bits & Bit(bank, number)) != 0;

    /// <summary>These switches with one switch set.</summary>
    public CabinetDilSwitches With(int bank, int number, bool on)
        => new(on ? _bits | Bit(bank, number) : _bits & ~Bit(bank, number));

    /// <summary>Both banks packed into sixteen bits.</summary>
    public int ToBits() => _bits;

    private static int Bit(int bank, int number)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(bank, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(bank, 2);
        ArgumentOutOfRangeException.ThrowIfLessThan(number, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(number, 8);
        return 1 << ((bank - 1) * 8 + number - 1);
    }
}
