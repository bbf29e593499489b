namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>A lamp's place in the lamp matrix: its output port and bit.</summary>
/// <param name="Port">The lamp output port.</param>
/// <param name="Bit">The bit within the port, 0 to 7.</param>
public readonly record struct LampAddress(int Port, int Bit)
{
    /// <summary>The lamp's bit as a mask of its port byte.</summary>
    public byte Mask => (byte)(1 << Bit);

    /// <summary>Whether the lamp is lit in a lamp image (one byte a port); ports past the image are dark.</summary>
    public bool IsLit(ReadOnlySpan<byte> lamps) => (uint)Port < (uint)lamps.Length && (lamps[Port] & Mask) != 0;
}

/// <summary>Two lamps that light one row of the win plan together.</summary>
public sealed record LampPair(LampAddress First, LampAddress Second);
