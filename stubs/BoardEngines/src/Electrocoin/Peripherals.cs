// Stand-in: an Electrocoin board's peripherals - its reel steppers, lamp drivers and display
// latches - as the game's program would drive them. No program runs, so they hold what they were
// last set to (lamps dark, displays blank, reels at rest) and report it honestly.
namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>A stepper reel: its position in motor steps round one turn.</summary>
public sealed class Reel(int stepsPerRevolution)
{
    public int StepsPerRevolution { get; } = Math.Max(1, stepsPerRevolution);

    private int _position;

    /// <summary>The reel's position, 0 up to <see cref="StepsPerRevolution"/>.</summary>
    public int Position
    {
        get => _position;
        set => _position = ((value % StepsPerRevolution) + StepsPerRevolution) % StepsPerRevolution;
    }
}

/// <summary>The board's outputs: reels, lamps and displays, and the watch kept on the lamps.</summary>
public sealed class Peripherals
{
    /// <summary>Lamp output ports (24 × 8 lamps).</summary>
    public const int LampPorts = 24;

    internal Peripherals(RomProfile profile, int reels, int stepsPerRevolution)
    {
        Reels = [.. Enumerable.Range(0, reels).Select(_ => new Reel(stepsPerRevolution))];
        LampWatch = new ElectrocoinLampWatch(profile.Lamps);
    }

    public IReadOnlyList<Reel> Reels { get; }

    /// <summary>The lamp ports as last driven, eight lamps a byte.</summary>
    public byte[] Lamps { get; } = new byte[LampPorts];

    /// <summary>The credit display's digits, by column.</summary>
    public byte[] SegmentsByColumn { get; } = new byte[8];

    /// <summary>The bank display's digits, by strobe.</summary>
    public byte[] SegmentsByStrobe { get; } = new byte[6];

    public ElectrocoinLampWatch LampWatch { get; }

    /// <summary>Takes one lamp refresh into the watch.</summary>
    internal void Refresh() => LampWatch.Observe(Lamps);

    /// <summary>Darkens the lamps and blanks the displays, as a reset leaves them.</summary>
    internal void Clear()
    {
        Array.Clear(Lamps);
        Array.Clear(SegmentsByColumn);
        Array.Clear(SegmentsByStrobe);
    }
}
