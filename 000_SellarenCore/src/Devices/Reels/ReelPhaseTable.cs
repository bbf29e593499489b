namespace Sellaren.Core.Devices.Reels;

/// <summary>
/// The coil patterns that drive a stepper reel, in the order that turns it
/// forward, and the two "opposed" patterns (opposite coils on together) a
/// half-step drive holds between steps, if it uses them.
/// </summary>
public sealed class ReelPhaseTable
{
    private ReelPhaseTable(IReadOnlyList<byte> driveOrder, IReadOnlyList<byte> opposedPatterns)
    {
        DriveOrder = driveOrder;
        OpposedPatterns = opposedPatterns;
    }

    /// <summary>The coil patterns in forward order; one full cycle.</summary>
    public IReadOnlyList<byte> DriveOrder { get; }

    /// <summary>The two opposed patterns, or none.</summary>
    public IReadOnlyList<byte> OpposedPatterns { get; }

    /// <summary>A plain drive sequence with no opposed patterns.</summary>
    /// <exception cref="ArgumentException">The sequence is empty or repeats a pattern.</exception>
    public static ReelPhaseTable FromSequence(IReadOnlyList<byte> order) => new(Checked(order), []);

    /// <summary>A half-step drive sequence and the two opposed patterns it holds.</summary>
    /// <exception cref="ArgumentException">The sequence is empty or repeats a pattern.</exception>
    public static ReelPhaseTable HalfStepWithOpposed(IReadOnlyList<byte> order, byte opposedA, byte opposedB)
        => new(Checked(order), [opposedA, opposedB]);

    /// <summary>The phase a coil pattern drives the reel to, or -1 for a pattern outside the sequence.</summary>
    public int PhaseOf(byte pattern)
    {
        for (var i = 0; i < DriveOrder.Count; i++)
        {
            if (DriveOrder[i] == pattern)
            {
                return i;
            }
        }
        return -1;
    }

    private static byte[] Checked(IReadOnlyList<byte> order)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (order.Count == 0)
        {
            throw new ArgumentException("A drive sequence needs at least one pattern.", nameof(order));
        }
        if (order.Distinct().Count() != order.Count)
        {
            throw new ArgumentException("A drive sequence cannot repeat a pattern.", nameof(order));
        }
        return [.. order];
    }
}
