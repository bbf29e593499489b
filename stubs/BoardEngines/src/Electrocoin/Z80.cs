// Stand-in: the Z80 / Z180 core an Electrocoin board runs its game on is an engine this project does
// not rebuild. This keeps the registers and counters the cabinet reads - the program counter,
// the cycles run and the per-address execution counts - and executes no instruction.
namespace Sellaren.Core.Boards.Electrocoin.Cpu;

/// <summary>The machine's CPU as the cabinet's diagnostics see it.</summary>
public sealed class Z80
{
    private const int RecentPcs = 64;
    private readonly ushort[] _recent = new ushort[RecentPcs];
    private int _recentNext;

    /// <summary>The program counter.</summary>
    public ushort PC { get; private set; }

    /// <summary>Cycles run since power-on.</summary>
    public long Cycles { get; private set; }

    /// <summary>Whether <see cref="PcCounts"/> is kept.</summary>
    public bool PcDiagnostics { get; set; }

    /// <summary>How many times each address has been fetched from while <see cref="PcDiagnostics"/> was on.</summary>
    public long[] PcCounts { get; } = new long[0x10000];

    /// <summary>Called on each opcode fetch with the address, the refresh register after it, and the fetch's kind.</summary>
    public Action<ushort, byte, char>? M1Trace { get; set; }

    /// <summary>The last fetch addresses, oldest first.</summary>
    public ushort[] CopyRecentPcs()
    {
        var copy = new ushort[RecentPcs];
        for (int i = 0; i < RecentPcs; i++) copy[i] = _recent[(_recentNext + i) % RecentPcs];
        return copy;
    }

    /// <summary>Runs <paramref name="cycles"/> cycles. The stand-in fetches no instruction: the PC stays where reset left it.</summary>
    internal void Advance(long cycles)
    {
        Cycles += cycles;
        if (PcDiagnostics) PcCounts[PC]++;
        _recent[_recentNext] = PC;
        _recentNext = (_recentNext + 1) % RecentPcs;
    }

    /// <summary>Resets the CPU: the PC goes back to 0.</summary>
    internal void Reset() => PC = 0;
}
