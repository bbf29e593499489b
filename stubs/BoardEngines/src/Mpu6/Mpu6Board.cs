// Stand-in: the MPU6's emulation (its ColdFire CPU, FPGA, reel boards and the program they run) is
// an engine this project does not rebuild. The board keeps its state honestly - chip-select 1
// memory, NVRAM, switches, ccTalk devices, saved state - and runs no program.
using System.Buffers.Binary;
using Sellaren.Core.Chips.CcTalk;

namespace Sellaren.Core.Boards.Mpu6;

/// <summary>An MPU6 board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class Mpu6Board : IMpu6Board
{
    /// <summary>The chip-select 1 window: 512K of battery-backed memory.</summary>
    public const int Cs1Bytes = 512 * 1024;

    /// <summary>What each ccTalk coin code is worth on the stock coin mech, as Mpu6Inputs codes the coins.</summary>
    private static readonly IReadOnlyDictionary<int, int> PenceByCode =
        new Dictionary<int, int> { [1] = 100, [2] = 50, [3] = 20, [4] = 10, [6] = 200, [7] = 5 };

    private readonly byte[] _image;
    private readonly byte[] _switches = new byte[16];
    private readonly byte[] _cs1 = new byte[Cs1Bytes];

    public Mpu6Board(byte[] image, int cpuHz, CcTalkBusConfiguration settings)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(settings);
        _image = image;
        Peripherals = new Mpu6Peripherals(cpuHz);
        // Bus 1 carries the coin mech and the hoppers, bus 3 the note validator.
        CcTalkBuses = [null,
            new CcTalkBus(settings with { NoteValidator = null }, PenceByCode), null,
            new CcTalkBus(new CcTalkBusConfiguration { NoteValidator = settings.NoteValidator }, PenceByCode)];
        Audio = new BoardAudio(cpuHz, 48_000);
        ReelBoards = [new Mpu6ReelBoard()];
    }

    public long ClockHz => Peripherals.CoreClockHz;
    public long Cycles { get; private set; }
    int IBoard.SwitchColumns => _switches.Length;
    bool IBoard.CoinLockout => CcTalkBuses[1]?.CoinMech?.Inhibited ?? false;
    long IBoard.HopperCoinsPaid => (CcTalkBuses[1]?.Hopper1?.CoinsPaid ?? 0) + (CcTalkBuses[1]?.Hopper2?.CoinsPaid ?? 0);
    ReadOnlySpan<byte> IBoard.Nvram => _cs1;

    /// <summary>The battery-backed memory, writable, as a battery clears it.</summary>
    public Span<byte> Nvram => _cs1;

    public Span<byte> Cs1 => _cs1;
    public IReadOnlyList<CcTalkBus?> CcTalkBuses { get; }
    public Mpu6Peripherals Peripherals { get; }
    public BoardAudio Audio { get; }
    public Mpu6Fpga Fpga { get; } = new();
    public Mpu6Monitor Monitor { get; } = new();

    /// <summary>The Barbus probe types the board answers.</summary>
    public List<int> ProbeTypes { get; } = [];

    /// <summary>How the reel boards are linked, as the settings code it.</summary>
    public uint ReelLinks { get; set; }

    /// <summary>The reel boards, each reporting its reels' travel.</summary>
    public IReadOnlyList<Mpu6ReelBoard> ReelBoards { get; }

    /// <summary>The Mux boards and their displays.</summary>
    public IReadOnlyList<Mpu6Mux> Muxes { get; } = [new Mpu6Mux()];

    /// <summary>The one-wire identity cells fitted, by name.</summary>
    public string? MachineIdCell { get; private set; }
    public string? CabinetIdCell { get; private set; }

    public void FitIdCell(string? name) => MachineIdCell = name;
    public void FitCabinetIdCell(string? name) => CabinetIdCell = name;

    /// <summary>A one-wire cell named <paramref name="name"/>, its identity drawn from the name.</summary>
    public object NewCell(string name) => new Mpu6OneWireCell(name);

    public int Step()
    {
        Run(4);
        return 4;
    }

    public void Run(long cycles)
    {
        if (cycles <= 0) return;
        Cycles += cycles;
        Audio.Advance(cycles);
    }

    public void Reset() => Monitor.Status = 0;

    public CabinetSnapshot Snapshot()
        => new(Cycles, new byte[32], new byte[16], Muxes[0].Alpha.Text, 31, [.. ReelBoards[0].Travels]);

    byte IBoard.Switches(int column) => column >= 0 && column < _switches.Length ? _switches[column] : (byte)0;

    void IBoard.SetSwitches(int column, byte levels)
    {
        if (column >= 0 && column < _switches.Length) _switches[column] = levels;
    }

    /// <summary>The board's saved state: the program's size and checksum, then chip-select 1.</summary>
    public void SaveState(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        Span<byte> head = stackalloc byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(head, _image.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(head[4..], Checksum(_image));
        stream.Write(head);
        stream.Write(_cs1);
    }

    /// <summary>Puts a saved state back; throws <see cref="InvalidDataException"/> for one of another program.</summary>
    public void LoadState(ReadOnlySpan<byte> state)
    {
        if (state.Length != 8 + Cs1Bytes) throw new InvalidDataException($"The saved state is {state.Length} bytes, not {8 + Cs1Bytes}.");
        if (BinaryPrimitives.ReadInt32LittleEndian(state) != _image.Length || BinaryPrimitives.ReadUInt32LittleEndian(state[4..]) != Checksum(_image))
            throw new InvalidDataException("The saved state was made by another program.");
        state[8..].CopyTo(_cs1);
    }

    public void LoadState(byte[] state) => LoadState((ReadOnlySpan<byte>)state);

    private static uint Checksum(ReadOnlySpan<byte> data)
    {
        uint sum = 0;
        foreach (var b in data) sum = sum * 31 + b;
        return sum;
    }
}

/// <summary>The MPU6's peripheral clocking.</summary>
public sealed class Mpu6Peripherals(long coreClockHz)
{
    public long CoreClockHz { get; } = coreClockHz;
}

/// <summary>The MPU6's FPGA: its key switches and the one-wire device the hopper top-up reads.</summary>
public sealed class Mpu6Fpga
{
    public ushort Keys { get; set; }
    public IMpu6OneWireDevice? TopUpReader { get; set; }
}

/// <summary>The board's monitor, whose status bits the cabinet sets (the door among them).</summary>
public sealed class Mpu6Monitor
{
    public byte Status { get; set; }
}

/// <summary>A reel board and its reels' travel.</summary>
public sealed class Mpu6ReelBoard
{
    public int[] Travels { get; } = new int[6];
}

/// <summary>A Mux board and the alpha display it drives.</summary>
public sealed class Mpu6Mux
{
    public Mpu6Alpha Alpha { get; } = new();
}

/// <summary>An alpha display and the message it shows.</summary>
public sealed class Mpu6Alpha
{
    public string Text { get; internal set; } = string.Empty;
}

/// <summary>A one-wire identity cell.</summary>
public sealed class Mpu6OneWireCell(string name) : IMpu6OneWireDevice
{
    public string Name { get; } = name;

    /// <summary>A 64-bit identity drawn from the name, the same each time.</summary>
    public ulong Identity { get; } = name.Aggregate(1469598103934665603UL, (h, c) => (h ^ c) * 1099511628211UL);
}
