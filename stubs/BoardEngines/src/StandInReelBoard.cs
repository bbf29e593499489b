// Stand-in: the emulation of a reel board (its CPU, its chips and the program it runs) is an engine
// this project does not rebuild. This base keeps a board's state honestly - switches in; lamps,
// segments, reels, meters, coin and hopper events and NVRAM bytes out; cycles advanced by Step and
// Run - and runs no program. Each board of the shared reel-board shape derives from it.
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Meters;
using Sellaren.Core.Devices.Reels;

namespace Sellaren.Core.Boards;

/// <summary>The shape of one stand-in reel board: its clock, memory, switches and devices.</summary>
public sealed record StandInShape
{
    public long ClockHz { get; init; } = 1_000_000;
    public int RamBytes { get; init; } = 2048;
    public int SwitchColumns { get; init; } = 4;
    /// <summary>How many columns past its port number a coin mech line is read on; null where the mech's port is not a switch column.</summary>
    public int? CoinColumnOffset { get; init; } = 0;
    public int LampBytes { get; init; } = 32;
    public int Digits { get; init; } = 8;
    public int Reels { get; init; } = 3;
    public int StepsPerTurn { get; init; } = 96;
    public int Meters { get; init; } = 8;
    /// <summary>Cycles one instruction takes.</summary>
    public int CyclesPerStep { get; init; } = 4;
    public byte[]? InitialRam { get; init; }
    public byte[]? Switches { get; init; }
    public BoardFitment? Fitment { get; init; }
    public int SampleRate { get; init; } = 48_000;
    public IReadOnlyList<int>? ReelPositions { get; init; }
}

/// <summary>A reel board that keeps its state and runs no program.</summary>
public abstract class StandInReelBoard<TConfiguration> : ICoinBoard
{
    private readonly byte[] _switches;
    private readonly byte[] _resting;
    private readonly List<StandInReel> _reels;
    private readonly List<Hopper> _hoppers;
    private readonly Dictionary<string, Hopper> _hoppersById = new(StringComparer.Ordinal);
    private readonly List<(int Column, byte Mask, long Until)> _pulses = [];

    protected StandInReelBoard(TConfiguration configuration, StandInShape shape)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(shape);
        Configuration = configuration;
        Shape = shape;
        ClockHz = shape.ClockHz;
        Ram = new byte[shape.RamBytes];
        if (shape.InitialRam is { } ram) LoadRam(ram);
        _resting = new byte[shape.SwitchColumns];
        if (shape.Switches is { } levels) levels.AsSpan(0, Math.Min(levels.Length, _resting.Length)).CopyTo(_resting);
        _switches = (byte[])_resting.Clone();
        Lamps = new byte[shape.LampBytes];
        Leds = new byte[shape.Digits];

        var fitment = shape.Fitment;
        var reelSpecs = fitment?.OfKind(DeviceKind.Reel).Select(d => d.Settings).OfType<ReelSettings>().ToList() ?? [];
        _reels = [.. Enumerable.Range(0, Math.Max(shape.Reels, reelSpecs.Count)).Select(i =>
            i < reelSpecs.Count
                ? new StandInReel(reelSpecs[i].PositionsPerRevolution, reelSpecs[i].InitialPosition)
                : new StandInReel(shape.StepsPerTurn, shape.ReelPositions is { } p && i < p.Count ? p[i] : 0))];
        _hoppers = [];
        foreach (var spec in fitment?.OfKind(DeviceKind.Hopper) ?? [])
        {
            if (spec.Settings is not HopperSettings settings) continue;
            var hopper = new Hopper(settings, _hoppers.Count);
            _hoppers.Add(hopper);
            _hoppersById.TryAdd(spec.Id, hopper);
        }
        CoinMech = fitment?.First(DeviceKind.CoinMech)?.Settings is CoinMechSettings mech ? new CoinMech(mech) : null;
        Meters = new MeterBank(new MeterBankSettings(shape.Meters, shape.ClockHz / 50));
        Audio = new BoardAudio(shape.ClockHz, shape.SampleRate);
    }

    /// <summary>What the board was built with.</summary>
    public TConfiguration Configuration { get; }

    protected StandInShape Shape { get; }

    public long ClockHz { get; }
    public long Cycles { get; private set; }
    public int SwitchColumns => _switches.Length;
    public bool CoinLockout => CoinMech?.Inhibited ?? false;
    public long HopperCoinsPaid => _hoppers.Sum(h => h.CoinsPaid);
    public ReadOnlySpan<byte> Nvram => Ram;

    /// <summary>The board's RAM, battery-backed.</summary>
    public byte[] Ram { get; }

    /// <summary>The lamp ports as the board last drove them.</summary>
    public byte[] Lamps { get; }

    /// <summary>The segment digits as the board last drove them.</summary>
    public byte[] Leds { get; }

    /// <summary>The alpha display's message.</summary>
    public string AlphaText { get; protected set; } = string.Empty;

    public IReadOnlyList<StandInReel> Reels => _reels;
    public IReadOnlyList<Hopper> Hoppers => _hoppers;
    public CoinMech? CoinMech { get; }
    public MeterBank Meters { get; }
    public MeterBank MeterBank => Meters;
    public BoardAudio Audio { get; }

    /// <summary>The hopper the fitment names <paramref name="id"/>, or null.</summary>
    protected Hopper? HopperById(string id) => _hoppersById.GetValueOrDefault(id);

    /// <summary>Puts RAM back from a saved image; bytes past the RAM are ignored.</summary>
    public void LoadRam(ReadOnlySpan<byte> image)
    {
        Array.Clear(Ram);
        image[..Math.Min(image.Length, Ram.Length)].CopyTo(Ram);
    }

    public virtual bool InsertCoin(int pence) => CoinMech?.Insert(pence, Cycles) ?? false;

    public int Step()
    {
        Advance(Shape.CyclesPerStep);
        return Shape.CyclesPerStep;
    }

    public void Run(long cycles)
    {
        if (cycles > 0) Advance(cycles);
    }

    public virtual void Reset()
    {
        Array.Clear(Lamps);
        Array.Clear(Leds);
        AlphaText = string.Empty;
        foreach (var hopper in _hoppers) hopper.Drive(false, Cycles);
    }

    public virtual CabinetSnapshot Snapshot()
        => new(Cycles, (byte[])Lamps.Clone(), (byte[])Leds.Clone(), AlphaText, 31, [.. _reels.Select(r => r.Position)]);

    /// <summary>The closed switches of a column, with the coin mech's lines on the coin column.</summary>
    public byte Switches(int column)
    {
        if (column < 0 || column >= _switches.Length) return 0;
        var levels = _switches[column];
        foreach (var pulse in _pulses)
            if (pulse.Column == column && pulse.Until > Cycles) levels |= pulse.Mask;
        if (CoinMech is { } mech && Shape.CoinColumnOffset is { } offset) levels |= mech.Lines(column - offset, Cycles);
        return levels;
    }

    public void SetSwitches(int column, byte levels)
    {
        if (column >= 0 && column < _switches.Length) _switches[column] = levels;
    }

    /// <summary>Closes input <paramref name="input"/> for <paramref name="cycles"/> cycles.</summary>
    public void PulseInput(int input, long cycles) => Pulse(input / 8, (byte)(1 << (input % 8)), cycles);

    /// <summary>Closes the switches <paramref name="mask"/> of a column for <paramref name="cycles"/> cycles.</summary>
    protected void Pulse(int column, byte mask, long cycles)
    {
        if (column >= 0 && column < _switches.Length && mask != 0 && cycles > 0)
            _pulses.Add((column, mask, Cycles + cycles));
    }

    protected virtual void Advance(long cycles)
    {
        Cycles += cycles;
        _pulses.RemoveAll(p => p.Until <= Cycles);
        foreach (var hopper in _hoppers) hopper.Advance(Cycles);
        Audio.Advance(cycles);
    }
}

/// <summary>A stepper reel as a stand-in board reports it.</summary>
public sealed class StandInReel(int positionsPerRevolution, int position)
{
    public int PositionsPerRevolution { get; } = Math.Max(1, positionsPerRevolution);
    public int Position { get; set; } = Math.Max(0, position) % Math.Max(1, positionsPerRevolution);

    /// <summary>The position brought back into one turn.</summary>
    public int WrappedPosition => (Position % PositionsPerRevolution + PositionsPerRevolution) % PositionsPerRevolution;

    /// <summary>The stops on the reel's strip.</summary>
    public int Stops { get; init; } = 20;

    /// <summary>How far round the reel is, in stops.</summary>
    public double Travel => WrappedPosition * (double)Stops / PositionsPerRevolution;
}

/// <summary>
/// A stand-in board's sound output: it runs at the sample rate the board is clocked against and
/// hands out the samples its time has made, all silence, since no program drives it.
/// </summary>
public sealed class BoardAudio(long clockHz, int sampleRate)
{
    private long _cycles;
    private long _samplesRead;

    public int SampleRate { get; } = sampleRate > 0 ? sampleRate : 48_000;

    /// <summary>The mixer gain a sound chip plays at, in permille.</summary>
    public int Gain(SoundChip chip) => chip?.GainPermille ?? 0;

    /// <summary>Moves the output on by <paramref name="cycles"/> board cycles.</summary>
    public void Advance(long cycles) => _cycles += cycles;

    /// <summary>Fills <paramref name="buffer"/> with the samples made since the last read; returns how many.</summary>
    public int ReadAudio(Span<short> buffer)
    {
        var made = clockHz > 0 ? (long)(_cycles * (double)SampleRate / clockHz) : 0;
        var count = (int)Math.Min(buffer.Length, Math.Max(0, made - _samplesRead));
        buffer[..count].Clear();
        _samplesRead += count;
        return count;
    }
}

/// <summary>One sound chip of a stand-in board, as its mixer knows it: a name and a gain.</summary>
public sealed class SoundChip(string name, int gainPermille = 1000)
{
    public string Name { get; } = name;

    /// <summary>The chip's mixer gain, in permille.</summary>
    public int GainPermille { get; set; } = gainPermille;
}
