// Stand-in: an electromech's circuit simulation is an engine this project does not rebuild. The board
// reads its netlist (see EmNetlist), keeps its switches, reels, meters, coin and payout devices and
// its saved state honestly, and runs no circuit: nothing moves unless the cabinet moves it.
using System.Buffers.Binary;
using Sellaren.Core.Boards.Electromech.Circuit;
using Sellaren.Core.Boards.Electromech.Netlist;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Meters;

namespace Sellaren.Core.Boards.Electromech;

/// <summary>An electromech machine built from its netlist, as a stand-in that runs no circuit.</summary>
public sealed class ElectromechBoard : ICoinBoard
{
    /// <summary>The machine's time base: a millisecond a cycle.</summary>
    public const long MachineHz = 1_000;

    private static readonly DeviceTiming Timing = new(MachineHz, 1);
    private readonly byte[] _switches;

    public ElectromechBoard(ElectromechConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        Configuration = configuration;
        Circuit = new EmCircuit(EmNetlist.Read(configuration.Netlist), configuration.ReelStops);
        _switches = new byte[Math.Max(1, (Circuit.Switches.Count + 7) / 8)];
        Coins = configuration.Coins;
        CoinMech = new CoinMech(((CoinMechSettings)BoardDevices.CoinMech("coins",
            Coins.Select(c => (BoardDevices.Input(c.Switch), c.Pence)), Timing, DeviceConnection.Of("switches")).Settings));
        Slides = [.. configuration.Payouts.Select((p, i) => (p, new Hopper(
            (HopperSettings)BoardDevices.Hopper($"payout{p.Solenoid}", p.Pence, Timing, DeviceConnection.Of("solenoid")).Settings, i)))];
        Meters = new MeterBank(new MeterBankSettings(Math.Max(1, Circuit.Meters.Count), 50));
        Audio = new BoardAudio(MachineHz, configuration.SampleRate);
    }

    public ElectromechConfiguration Configuration { get; }

    /// <summary>The circuit as the machine is wired.</summary>
    public EmCircuit Circuit { get; }

    /// <summary>The coins the machine takes.</summary>
    public IReadOnlyList<ElectromechCoin> Coins { get; }

    /// <summary>The coin slots, as the cabinet counts coins off them.</summary>
    public ICoinAcceptor CoinSlots => CoinMech;

    private CoinMech CoinMech { get; }

    /// <summary>Each payout and the tube that pays it.</summary>
    public IReadOnlyList<(ElectromechPayout, Hopper)> Slides { get; }

    /// <summary>The change the payouts have paid, in pence.</summary>
    public long ChangePaidPence => Slides.Sum(s => s.Item2.CoinsPaid * s.Item1.Pence);

    public MeterBank Meters { get; }
    public BoardAudio Audio { get; }

    /// <summary>The sound effects the circuit's parts play.</summary>
    public EmEffects Effects { get; } = new();

    public long ClockHz => MachineHz;
    public long Cycles { get; private set; }
    public int SwitchColumns => _switches.Length;
    public bool CoinLockout => CoinMech.Inhibited;
    public long HopperCoinsPaid => Slides.Sum(s => s.Item2.CoinsPaid);

    /// <summary>An electromech keeps no memory; its state is its reels and meters (see <see cref="SaveState"/>).</summary>
    public ReadOnlySpan<byte> Nvram => ReadOnlySpan<byte>.Empty;

    public int Step()
    {
        Run(1);
        return 1;
    }

    public void Run(long cycles)
    {
        if (cycles <= 0) return;
        Cycles += cycles;
        foreach (var (_, hopper) in Slides) hopper.Advance(Cycles);
        Audio.Advance(cycles);
    }

    public void Reset()
    {
        foreach (var (_, hopper) in Slides) hopper.Drive(false, Cycles);
        Circuit.Rest();
    }

    public CabinetSnapshot Snapshot()
        => new(Cycles, new byte[Math.Max(1, (Circuit.Lamps.Count + 7) / 8)], [], string.Empty, 31,
            [.. Circuit.Reels.Select(r => (int)Math.Round(r.Reel.Travel))]);

    public byte Switches(int column)
        => column >= 0 && column < _switches.Length ? (byte)(_switches[column] | CoinMech.Lines(column, Cycles)) : (byte)0;

    public void SetSwitches(int column, byte levels)
    {
        if (column >= 0 && column < _switches.Length) _switches[column] = levels;
    }

    public bool InsertCoin(int pence) => CoinMech.Insert(pence, Cycles);

    /// <summary>The machine's state: each reel's travel, then each meter's count.</summary>
    public byte[] SaveState()
    {
        var reels = Circuit.Reels;
        var state = new byte[8 + 8 * reels.Count + 8 * Meters.Steps.Count];
        BinaryPrimitives.WriteInt32LittleEndian(state, reels.Count);
        BinaryPrimitives.WriteInt32LittleEndian(state.AsSpan(4), Meters.Steps.Count);
        for (var i = 0; i < reels.Count; i++)
            BinaryPrimitives.WriteDoubleLittleEndian(state.AsSpan(8 + 8 * i), reels[i].Reel.Travel);
        for (var i = 0; i < Meters.Steps.Count; i++)
            BinaryPrimitives.WriteInt64LittleEndian(state.AsSpan(8 + 8 * reels.Count + 8 * i), Meters.Steps[i]);
        return state;
    }

    /// <summary>Puts a saved state back; returns why it refused one that is not this machine's, or null.</summary>
    public string? LoadState(ReadOnlySpan<byte> image)
    {
        if (image.Length < 8) return "the image is too short to hold a state";
        var reels = BinaryPrimitives.ReadInt32LittleEndian(image);
        var meters = BinaryPrimitives.ReadInt32LittleEndian(image[4..]);
        if (reels != Circuit.Reels.Count || meters != Meters.Steps.Count || image.Length != 8 + 8 * reels + 8 * meters)
            return $"it holds {reels} reels and {meters} meters, not this circuit's {Circuit.Reels.Count} and {Meters.Steps.Count}";
        for (var i = 0; i < reels; i++)
            Circuit.Reels[i].Reel.Travel = BinaryPrimitives.ReadDoubleLittleEndian(image[(8 + 8 * i)..]);
        var steps = new long[meters];
        for (var i = 0; i < meters; i++) steps[i] = BinaryPrimitives.ReadInt64LittleEndian(image[(8 + 8 * reels + 8 * i)..]);
        Meters.Restore(steps);
        return null;
    }
}

/// <summary>The sound effects an electromech's parts play, as the cabinet loads them.</summary>
public sealed class EmEffects
{
    private readonly Dictionary<int, (short[] Samples, int SampleRate)> _samples = [];

    /// <summary>The effects loaded so far.</summary>
    public IReadOnlyCollection<int> Loaded => _samples.Keys;

    /// <summary>Sets effect <paramref name="effect"/>'s samples, at <paramref name="sampleRate"/>.</summary>
    public void SetSample(int effect, short[] samples, int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(samples);
        _samples[effect] = (samples, sampleRate);
    }
}
