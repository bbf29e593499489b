// Stand-in: the Electrocoin machine - a Z80 (or, on club boards, Z180) board running the game ROM,
// with its RAM, switch matrix, lamp and display drivers, reel steppers, coin mech and hopper - is
// an engine this project does not rebuild. This machine takes its ROM and profile and keeps its
// state honestly: switches, buttons and coins in; lamps, displays, reels, hopper and coin events
// and the battery-backed RAM out; cycles advanced by Step and Run. It runs no program, so nothing
// it shows changes unless the cabinet changes it.
using Sellaren.Core.Boards.Electrocoin.Cpu;
using Sellaren.Core.Buttons;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Money;

namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>One Electrocoin machine: its game ROM, profile and DIP switches on a board.</summary>
public sealed partial class Machine : ICoinBoard
{
    /// <summary>The fleet's Z80 clock.</summary>
    public const long DefaultZ80ClockHz = 4_000_000;
    /// <summary>The club boards' Z180 clock.</summary>
    public const long DefaultZ180ClockHz = 6_144_000;
    /// <summary>The battery-backed work RAM's size.</summary>
    public const int WorkRamBytes = 0x2000;
    private const int CyclesPerStep = 4;
    private const int InputPorts = 8;

    private readonly byte[] _rom;
    private readonly byte[]? _pageB;
    private readonly byte[] _ram = new byte[WorkRamBytes];
    private readonly byte[] _inputs = new byte[InputPorts];
    private readonly HashSet<OperatorSwitch> _operatorSwitches = [];

    /// <summary>Builds a machine on a game ROM (and its page B), set to <paramref name="dip"/>.</summary>
    public Machine(byte[] gameRom, RomProfile profile, byte? dip, byte[]? pageB, ElectrocoinBoardOptions? options)
    {
        ArgumentNullException.ThrowIfNull(gameRom);
        ArgumentNullException.ThrowIfNull(profile);
        if (gameRom.Length == 0) throw new ArgumentException("The game ROM is empty.", nameof(gameRom));
        _rom = gameRom;
        _pageB = pageB;
        RomSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(gameRom)).ToLowerInvariant();
        Profile = profile;
        Options = options ?? ElectrocoinBoardOptions.Default;
        IsZ180 = profile.OxoReelCount > 0 || profile.OxoTurntablePositions > 0 || profile.OsrRealHardware;
        CpuClockHz = profile.CpuClockHz ?? (IsZ180 ? DefaultZ180ClockHz : DefaultZ80ClockHz);
        DipSwitches.LoadByte(dip ?? 0);

        int reels = Math.Max(3, Math.Max(profile.OxoReelCount, profile.ReelBands?.ReelCount ?? 0));
        int steps = profile.StepsPerRevolution > 0 ? profile.StepsPerRevolution : profile.ReelBands?.StepsPerRevolution ?? 96;
        Peripherals = new Peripherals(profile, reels, steps);

        long quantum = Math.Max(1, CpuClockHz / 1000);
        CoinMech = new CoinMech(new CoinMechSettings(20, 30, 50, 10, 0, 0, quantum,
            [.. profile.Coins.Lines().Select((l, i) => new CoinChannel(i, l.Pence, new PortBit(l.Line.Port, l.Line.BitMask), Token: i >= 7))]));
        Hopper = new Hopper(new HopperSettings(100, 500, profile.HopperFloatCoins, 150, 120, 40, quantum, HopperBooking.BeamExit, null));
        TokenHopper = profile.SecondHopper is { } second
            ? new Hopper(new HopperSettings(second.CoinValuePence, 500, profile.HopperFloatCoins, 150, 120, 40, quantum, HopperBooking.BeamExit, null), 1)
            : null;
        _cashRouter = new CashRouter(this);
        DriveLockout();
        Peripherals.Refresh();
    }

    /// <summary>The profile the machine runs by; a DIP relabelling replaces its plan.</summary>
    public RomProfile Profile { get; private set; }

    public ElectrocoinBoardOptions Options { get; }

    /// <summary>The game ROM's SHA-256, lower-case hex: what a saved state or battery is checked against.</summary>
    public string RomSha256 { get; }

    /// <summary>The board's DIP switches, read at power-up.</summary>
    public DipSwitches DipSwitches { get; } = new();

    /// <summary>Whether the board is a club (Z180) board.</summary>
    public bool IsZ180 { get; }

    public long CpuClockHz { get; }

    public Z80 Cpu { get; } = new();

    public Peripherals Peripherals { get; }

    public CoinMech CoinMech { get; }

    /// <summary>The £1 hopper.</summary>
    public Hopper Hopper { get; }

    /// <summary>The token hopper, where the profile fits one.</summary>
    public Hopper? TokenHopper { get; }

    /// <summary>Where the work RAM starts in the CPU's address space.</summary>
    public ushort WorkRamBase => IsZ180 ? (ushort)0xE000 : (ushort)0x8000;

    /// <summary>Emulated time since power-on, in microseconds.</summary>
    public long ElapsedUs => Cycles * 1_000_000 / CpuClockHz;

    /// <summary>Emulated time since power-on, in milliseconds.</summary>
    public long ElapsedMs => Cycles * 1000 / CpuClockHz;

    /// <summary>The club credit a station holds, in pence; null on a machine that is not a club station.</summary>
    public int? OxoCredit => null;

    /// <summary>The club bank a station holds, in pence; null on a machine that is not a club station.</summary>
    public int? OxoBank => null;

    /// <summary>The percentage link the operator has set, an index into the plan's percentages.</summary>
    public int PercentLinkIndex { get; private set; }

    /// <summary>Whether the board's percentage links can be set (the club boards').</summary>
    public bool PercentLinksSettable => IsZ180 && Profile.Dip.Percentages.Count > 1;

    /// <summary>Whether the game reports the percentage it is set to rather than its known shortfall.</summary>
    public bool ReportSelectedPercentage { get; set; }

    public void SetPercentLinkIndex(int index) => PercentLinkIndex = Math.Max(0, index);

    /// <summary>Replaces the profile's DIP plan (an operator's relabelling).</summary>
    public void SetDipPlan(DipPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        Profile = Profile with { Dip = plan };
    }

    /// <summary>What the DIP switches (the machine's own, or <paramref name="switches"/>) set the game to.</summary>
    public ResolvedDipSettings ResolveDipSettings(DipSwitches? switches = null)
        => Profile.Dip.Resolve((switches ?? DipSwitches).PackedValue,
            PercentLinksSettable ? PercentLinkIndex : null, Profile.RtpDisplayOffsetPercent, ReportSelectedPercentage);

    // Memory.

    /// <summary>A byte of the CPU's address space: the ROM below 0x8000 (page B above 0x4000 where fitted), the work RAM, else 0xFF.</summary>
    public byte ReadMemory(ushort address)
    {
        int ram = address - WorkRamBase;
        if (ram >= 0 && ram < _ram.Length) return _ram[ram];
        if (address < 0x8000)
        {
            if (_pageB is { Length: > 0 } && address >= 0x4000 && _rom.Length <= 0x4000)
                return _pageB[(address - 0x4000) % _pageB.Length];
            return address < _rom.Length ? _rom[address] : (byte)0xFF;
        }
        return 0xFF;
    }

    /// <summary>Writes a byte of work RAM; writes elsewhere fall on ROM and are lost.</summary>
    public void WriteMemory(ushort address, byte value)
    {
        int ram = address - WorkRamBase;
        if (ram < 0 || ram >= _ram.Length) return;
        _ram[ram] = value;
        RamWriteTrace?.Invoke(address, value, Cpu.PC);
    }

    /// <summary>Called on each RAM write with the address, the value and the writer's PC.</summary>
    public Action<ushort, byte, ushort>? RamWriteTrace { get; set; }

    /// <summary>Puts the work RAM back from a saved image; bytes past the RAM are ignored.</summary>
    public void LoadNvram(ReadOnlySpan<byte> image)
    {
        Array.Clear(_ram);
        image[..Math.Min(image.Length, _ram.Length)].CopyTo(_ram);
    }

    // IBoard.

    public long ClockHz => CpuClockHz;
    public long Cycles => Cpu.Cycles;
    public int SwitchColumns => InputPorts;

    /// <summary>Locked out while the board inhibits the mech: on a game with a coin lockout plan, while the credit is at its limit.</summary>
    public bool CoinLockout => CoinMech.Inhibited;

    public long HopperCoinsPaid => Hopper.CoinsPaid + (TokenHopper?.CoinsPaid ?? 0);
    public ReadOnlySpan<byte> Nvram => _ram;

    public int Step()
    {
        Advance(CyclesPerStep);
        return CyclesPerStep;
    }

    public void Run(long cycles)
    {
        if (cycles > 0) Advance(cycles);
    }

    /// <summary>Resets the board: CPU, lamps and displays start again; the work RAM is kept.</summary>
    public void Reset()
    {
        Cpu.Reset();
        Peripherals.Clear();
        Hopper.Drive(false, Cycles);
        TokenHopper?.Drive(false, Cycles);
        Peripherals.Refresh();
    }

    /// <summary>Clears the work RAM and resets, as an NVRAM clear leaves the board.</summary>
    public void ClearRamAndReset()
    {
        Array.Clear(_ram);
        Reset();
    }

    public CabinetSnapshot Snapshot()
        => new(Cycles, (byte[])Peripherals.Lamps.Clone(), [.. Peripherals.SegmentsByColumn, .. Peripherals.SegmentsByStrobe],
            string.Empty, 31, [.. Peripherals.Reels.Select(r => r.Position)]);

    /// <summary>An input port as the game reads it: the cabinet's switches, the coin mech's lines and the operator switches.</summary>
    public byte Switches(int column)
    {
        if ((uint)column >= InputPorts) return 0;
        var levels = (byte)(_inputs[column] | CoinMech.Lines(column, Cycles));
        foreach (var which in _operatorSwitches)
            if (Profile.OperatorSwitches.LineFor(which) is { } line && line.Port == column) levels |= line.BitMask;
        return levels;
    }

    public void SetSwitches(int column, byte levels)
    {
        if ((uint)column < InputPorts) _inputs[column] = levels;
    }

    // The cabinet's inputs.

    /// <summary>Presses a deck button on the line the game's harness wires it to.</summary>
    public void PressButton(CabinetButton button) => SetLine(SwitchMatrix.LineFor(button, Profile), true);

    public void ReleaseButton(CabinetButton button) => SetLine(SwitchMatrix.LineFor(button, Profile), false);

    /// <summary>Puts a coin in; false when the mech returns it (a coin the loom does not take, or locked out).</summary>
    public bool InsertCoin(CoinDenomination coin) => InsertCoin(CoinDenominations.Pence(coin));

    /// <summary>Puts a coin of <paramref name="pence"/> in.</summary>
    public bool InsertCoin(int pence) => CoinMech.Insert(pence, Cycles);

    /// <summary>Offers a note. Electrocoin boards have no note validator, so every note is refused.</summary>
    public bool InsertNote(NoteDenomination note) => false;

    public bool GetOperatorSwitch(OperatorSwitch which) => _operatorSwitches.Contains(which);

    public void SetOperatorSwitch(OperatorSwitch which, bool on)
    {
        if (on) _operatorSwitches.Add(which);
        else _operatorSwitches.Remove(which);
    }

    private void SetLine(SwitchMatrix.SwitchLine line, bool closed)
    {
        if (!line.IsWired || line.Port >= InputPorts) return;
        _inputs[line.Port] = closed ? (byte)(_inputs[line.Port] | line.BitMask) : (byte)(_inputs[line.Port] & ~line.BitMask);
    }

    /// <summary>The board's lockout output follows the credit cell against the profile's limit.</summary>
    private void DriveLockout()
        => CoinMech.Inhibited = Profile.CoinLockout is { } plan && plan.LocksOut(ReadMemory(plan.CreditCell));

    private void Advance(long cycles)
    {
        Cpu.Advance(cycles);
        DriveLockout();
        Hopper.Advance(Cycles);
        TokenHopper?.Advance(Cycles);
        Peripherals.Refresh();
    }
}
