// Stand-in: the Pluto 6 machine - its ColdFire CPU, the FPGA, the MBAR peripherals, the audio
// codec, the video cards and the program they run - is an engine this project does not rebuild.
// This machine keeps its state honestly: inputs are scheduled and applied on the board clock,
// coins and notes reach the acceptors, battery SRAM loads, reads and exports byte for byte, and
// Step/Run advance the CPU's cycles and instructions. It runs no program, so its lamps, reels and
// display stay as power-up leaves them.
using Sellaren.Core.Boards.Pluto6.Audio;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Memory;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Core.Boards.Pluto6.Storage;

namespace Sellaren.Core.Boards.Pluto6;

/// <summary>A Pluto 6 board with its program image, card, plugs and peripherals.</summary>
public sealed class Pluto6Machine : ICoinBoard
{
    /// <summary>The ColdFire's clock.</summary>
    public const long BoardClockHz = 40_000_000;

    /// <summary>The cycles one instruction is counted at.</summary>
    private const int CyclesPerInstruction = 4;

    private readonly List<ScheduledInputEvent> _pending = [];

    public Pluto6Machine(
        S19Image image, string compactFlashRoot, FatFileSystemType fileSystem, bool batteryBacked, bool deterministic,
        int? seed, CabinetPlugs? plugs, UartAttachment uart1, CabinetDilSwitches? dils, UartAttachment uart2,
        UncataloguedInputLevel? uncatalogued, CabinetStrapOverride strap, int? terminal,
        CabinetCoinAcceptorIdentity? coinAcceptor, CabinetNoteAcceptorIdentity? noteAcceptor, bool? noteFitted,
        IReadOnlyList<string>? heldLines, IReadOnlyList<string>? releasedLines)
    {
        Image = image ?? throw new ArgumentNullException(nameof(image));
        CompactFlashRoot = compactFlashRoot ?? throw new ArgumentNullException(nameof(compactFlashRoot));
        FileSystem = fileSystem;
        BatteryBacked = batteryBacked;
        Deterministic = deterministic;
        Seed = seed;
        Plugs = plugs ?? CabinetPlugs.ProgramFallback;
        Dils = dils ?? new CabinetDilSwitches();
        Wiring = new CabinetSerialWiring(uart1, uart2);
        Strap = strap;
        Terminal = terminal;
        Cpu = new Pluto6Cpu(image.EntryPoint ?? image.BaseAddress);
        Bus = new PlutoBus(image, new PlutoFpga(image.Sha256, ProgramRecordStore.Default),
            new PlutoMbar(coinAcceptor ?? CabinetCoinAcceptorCatalog.All[0],
                noteAcceptor ?? CabinetNoteAcceptorCatalog.All[0], noteFitted ?? true));
        if (terminal is { } seat)
        {
            Bus.Fpga.TerminalIdPlugNibble = PlutoFpga.PlugNibbleForTerminal(seat);
        }

        if (uncatalogued == UncataloguedInputLevel.Low)
        {
            for (var line = 0; line < 32; line++)
            {
                var name = CabinetInputCatalog.NumberedLineName(line);
                if (!Bus.Fpga.InputCatalog.Values.Any(input => input.Source == CabinetInputSource.SwitchBank && input.Line == line))
                {
                    Bus.Fpga.SetInput(name, true);
                }
            }
        }

        foreach (var line in heldLines ?? [])
        {
            Bus.Fpga.SetInput(line, true);
        }
        foreach (var line in releasedLines ?? [])
        {
            Bus.Fpga.SetInput(line, false);
        }
    }

    public S19Image Image { get; }
    public string ImageSha256 => Image.Sha256;
    public string CompactFlashRoot { get; }
    public FatFileSystemType FileSystem { get; }
    public bool BatteryBacked { get; }
    public bool Deterministic { get; }
    public int? Seed { get; }
    public CabinetPlugs Plugs { get; }
    public CabinetDilSwitches Dils { get; }
    public CabinetSerialWiring Wiring { get; }
    public CabinetStrapOverride Strap { get; }

    /// <summary>The terminal the board was built for, where one was given.</summary>
    public int? Terminal { get; }

    /// <summary>Which core runs the machine.</summary>
    public ExecutionEngine Engine { get; set; }

    public Pluto6Cpu Cpu { get; }
    public PlutoBus Bus { get; }

    /// <summary>The device errors the program latched. Running no program, it latches none.</summary>
    public IReadOnlyList<DeviceErrorCapture> DeviceErrorCaptures { get; } = [];

    /// <summary>How many times the board came back through its reset vector.</summary>
    public long TotalResetReentryCount { get; private set; }

    /// <summary>How many RAM clears the program logged.</summary>
    public long RamClearedLogCount { get; private set; }

    /// <summary>How many times the program looped on a reel failure.</summary>
    public long ReelFailureLoopCount { get; private set; }

    /// <summary>Schedules an input edge on the board clock.</summary>
    public void ScheduleInput(ScheduledInputEvent inputEvent)
    {
        ArgumentNullException.ThrowIfNull(inputEvent);
        var at = _pending.FindLastIndex(pending => pending.Cycle <= inputEvent.Cycle) + 1;
        _pending.Insert(at, inputEvent);
    }

    /// <summary>Schedules a door's switch: an open door is its input down, a locked one up.</summary>
    public void ScheduleDoorState(long cycle, string door, DoorState state)
        => ScheduleInput(new ScheduledInputEvent(cycle, door, state == DoorState.Open));

    public long ClockHz => BoardClockHz;
    public long Cycles => Cpu.Cycles;

    /// <summary>The 32 switch-bank lines, eight a column.</summary>
    public int SwitchColumns => 4;

    public bool CoinLockout => false;
    public long HopperCoinsPaid => Bus.Mbar.HopperA.CoinsDispensed;
    public ReadOnlySpan<byte> Nvram => Bus.BatterySram;

    public int Step()
    {
        Cpu.Count(CyclesPerInstruction);
        while (_pending.Count > 0 && _pending[0].Cycle <= Cpu.Cycles)
        {
            Bus.Fpga.SetInput(_pending[0].Name, _pending[0].Down);
            _pending.RemoveAt(0);
        }

        return CyclesPerInstruction;
    }

    public void Run(long cycles)
    {
        var until = Cpu.Cycles + cycles;
        while (Cpu.Cycles < until)
        {
            Step();
        }
    }

    /// <summary>Pulls the reset line: the CPU starts again at its reset vector, the battery SRAM kept.</summary>
    public void Reset()
    {
        Cpu.Restart();
        TotalResetReentryCount++;
    }

    public CabinetSnapshot Snapshot()
    {
        var fpga = Bus.Fpga;
        var rows = fpga.SnapshotLampMatrix();
        var lamps = new byte[rows.Length * 4];
        for (var row = 0; row < rows.Length; row++)
        {
            BitConverter.TryWriteBytes(lamps.AsSpan(row * 4), rows[row]);
        }

        var leds = fpga.LedDigits.Select(digit => (byte)(rows[digit.MatrixRow] >> digit.ColumnShift)).ToArray();
        return new CabinetSnapshot(Cpu.Cycles, lamps, leds, fpga.Display.Text, 31,
            [.. fpga.Reels.Select(reel => reel.Position)]);
    }

    public byte Switches(int column) => Bus.Fpga.SwitchColumn(column);

    public void SetSwitches(int column, byte levels) => Bus.Fpga.SetSwitchColumn(column, levels);

    /// <summary>Puts a coin of <paramref name="pence"/> in; false when the acceptor returns it.</summary>
    public bool InsertCoin(int pence)
    {
        var accepted = Bus.Mbar.CoinAcceptor.AcceptedInjectionCount;
        Bus.Mbar.CoinAcceptor.InjectCoinWorth(pence, 1);
        return Bus.Mbar.CoinAcceptor.AcceptedInjectionCount > accepted;
    }
}

/// <summary>The ColdFire's count of what it ran.</summary>
public sealed class Pluto6Cpu
{
    private readonly uint _resetVector;

    internal Pluto6Cpu(uint resetVector)
    {
        _resetVector = resetVector;
        PC = resetVector;
    }

    public long Cycles { get; internal set; }
    public long InstructionsExecuted { get; internal set; }
    public uint PC { get; private set; }

    /// <summary>Whether the CPU stopped on a diagnostic halt.</summary>
    public bool HaltDiagnostic { get; private set; }

    internal void Count(int cycles)
    {
        Cycles += cycles;
        InstructionsExecuted++;
    }

    internal void Restart() => PC = _resetVector;
}

/// <summary>A device error the program latched.</summary>
public sealed record DeviceErrorCapture(int DeviceId, long Cycle, uint Pc, uint FaultBitmap);

/// <summary>The board's bus: the program image, battery SRAM and the devices on it.</summary>
public sealed class PlutoBus
{
    /// <summary>Where battery SRAM sits on the bus.</summary>
    public const uint SramBase = 0x10000000;

    /// <summary>The battery SRAM's size.</summary>
    public const int SramBytes = 0x10000;

    private readonly S19Image _image;
    private readonly byte[] _sram = new byte[SramBytes];

    internal PlutoBus(S19Image image, PlutoFpga fpga, PlutoMbar mbar)
    {
        _image = image;
        Fpga = fpga;
        Mbar = mbar;
    }

    public PlutoFpga Fpga { get; }
    public PlutoMbar Mbar { get; }
    public PlutoAudioCodec AudioCodec { get; } = new();

    /// <summary>The video cards fitted. A stock board has none.</summary>
    public IReadOnlyList<CalypsoCard> VideoCards { get; } = [];

    /// <summary>The board EEPROM.</summary>
    public byte[] Eeprom { get; } = new byte[256];

    internal ReadOnlySpan<byte> BatterySram => _sram;

    /// <summary>A copy of battery SRAM.</summary>
    public byte[] ExportBatterySram() => (byte[])_sram.Clone();

    /// <summary>Loads battery SRAM from an image of it.</summary>
    /// <exception cref="ArgumentException">The image is not the SRAM's size.</exception>
    public void LoadBatterySram(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (image.Length != _sram.Length)
        {
            throw new ArgumentException($"A battery image is {_sram.Length} bytes; this one is {image.Length}.", nameof(image));
        }

        image.CopyTo(_sram, 0);
    }

    /// <summary>A byte off the bus: SRAM, the program image, or an open bus (<c>0xFF</c>).</summary>
    public byte ReadByte(uint address)
        => address - SramBase < SramBytes ? _sram[address - SramBase] : _image.ReadByte(address);

    internal void WriteByte(uint address, byte value)
    {
        if (address - SramBase < SramBytes)
        {
            _sram[address - SramBase] = value;
        }
    }

    /// <summary>A big-endian long off the bus.</summary>
    public uint ReadLong(uint address)
        => (uint)(ReadByte(address) << 24 | ReadByte(address + 1) << 16 | ReadByte(address + 2) << 8 | ReadByte(address + 3));
}

/// <summary>The peripherals on the MBAR's serial lines.</summary>
public sealed class PlutoMbar
{
    internal PlutoMbar(CabinetCoinAcceptorIdentity coin, CabinetNoteAcceptorIdentity note, bool noteFitted)
    {
        CoinAcceptor = new CcTalkCoinAcceptor(coin);
        NoteAcceptor = new CcTalkNoteAcceptor(note, noteFitted);
    }

    public CcTalkCoinAcceptor CoinAcceptor { get; }
    public CcTalkNoteAcceptor NoteAcceptor { get; }
    public CcTalkHopper HopperA { get; } = new();
}

/// <summary>A video card. A stand-in card is never drawn to.</summary>
public sealed class CalypsoCard
{
    /// <summary>Whether the program has drawn to the card.</summary>
    public bool Touched { get; private set; }

    /// <summary>The card's current frame; null while nothing is drawn.</summary>
    public CalypsoFrame? CaptureFrame() => null;
}
