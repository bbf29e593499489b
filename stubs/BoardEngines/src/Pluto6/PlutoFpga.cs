// Stand-in: the Pluto 6 FPGA (lamp scan, reel drivers, switch bank, displays, security meter) is
// part of the board emulation this project does not rebuild. This keeps the FPGA's state honestly -
// the inputs it is given, the lamp rows, reels and display as the program left them - and, running
// no program, leaves the outputs where power-up puts them. The terminal-ID plug rules are real.
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Core.Boards.Pluto6.State;

namespace Sellaren.Core.Boards.Pluto6.Devices;

/// <summary>The board's FPGA: switch inputs in; lamps, reels, LED digits and display out.</summary>
public sealed class PlutoFpga
{
    private const int MatrixColumns = 32;
    private readonly uint[] _rows = new uint[MatrixColumns];
    private readonly IReadOnlyDictionary<string, CabinetLampDefinition> _lamps;
    private uint _switchBank;
    private uint _status;

    /// <summary>The plug nibble each terminal's ID plug presents, terminal 1 first.</summary>
    public static int[] TerminalIdPlugNibbles { get; } = [.. Enumerable.Range(0, 16)];

    /// <summary>The nibble terminal <paramref name="terminal"/>'s ID plug presents.</summary>
    public static int PlugNibbleForTerminal(int terminal)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(terminal, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(terminal, TerminalIdPlugNibbles.Length);
        return TerminalIdPlugNibbles[terminal - 1];
    }

    /// <summary>The terminal whose ID plug presents <paramref name="nibble"/>.</summary>
    public static int TerminalForPlugNibble(int nibble)
    {
        var index = Array.IndexOf(TerminalIdPlugNibbles, nibble);
        return index >= 0 ? index + 1 : throw new ArgumentOutOfRangeException(nameof(nibble), nibble, "No terminal's plug presents that nibble.");
    }

    internal PlutoFpga(string imageSha256, ProgramRecordStore store)
    {
        ProgramRecord? record = store.TryGet(imageSha256, out var found) ? found : null;
        InputCatalog = CabinetInputCatalog.ForImage(imageSha256, store);
        _lamps = CabinetLampCatalog.ForImage(imageSha256, store);
        LedDigits = record?.Leds?.Digits ?? [];
        Reels = [.. (record?.Reels ?? []).OrderBy(reel => reel.RomReelIndex)
            .Select(reel => new PlutoReel(reel.RomReelIndex, reel.Symbols, reel.StepsPerSymbol))];
    }

    /// <summary>The nibble the board's terminal-ID plug presents.</summary>
    public int TerminalIdPlugNibble { get; set; }

    /// <summary>The inputs this board reads, by name.</summary>
    public IReadOnlyDictionary<string, CabinetInputDefinition> InputCatalog { get; set; }

    /// <summary>The other names the board's lamps answer to.</summary>
    public CabinetLampAliases LampAliases { get; } = CabinetLampAliases.None;

    /// <summary>The reels the FPGA drives.</summary>
    public IReadOnlyList<PlutoReel> Reels { get; }

    /// <summary>The LED digits the program drives from the lamp matrix.</summary>
    public IReadOnlyList<ProgramLedDigit> LedDigits { get; }

    /// <summary>The display the program writes to.</summary>
    public PlutoDisplay Display { get; } = new();

    /// <summary>The security meter's serial line.</summary>
    public PlutoSecurityMeter SecurityMeter { get; } = new();

    /// <summary>The output lines seen driven high.</summary>
    public ulong OutputLinesSeenHigh { get; private set; }

    /// <summary>An input by name, from the catalogue or as a numbered line; null where the board has no such input.</summary>
    public CabinetInputDefinition? TryInput(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return InputCatalog.TryGetValue(name, out var input) ? input
            : InputCatalog.Values.FirstOrDefault(definition => string.Equals(definition.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <exception cref="ArgumentException">The board has no such input.</exception>
    public CabinetInputDefinition Input(string name)
        => TryInput(name) ?? throw new ArgumentException($"This board has no input '{name}'.", nameof(name));

    public bool IsInputDown(string name)
        => TryInput(name) is { } input && ((input.Source == CabinetInputSource.StatusRegister ? _status : _switchBank) & input.Mask) != 0;

    /// <summary>Sets an input's level; an input the board does not have is ignored.</summary>
    internal void SetInput(string name, bool down)
    {
        if ((TryInput(name) ?? CabinetInputCatalog.TryGet(name)) is not { } input)
        {
            return;
        }

        ref var bank = ref input.Source == CabinetInputSource.StatusRegister ? ref _status : ref _switchBank;
        bank = down ? bank | input.Mask : bank & ~input.Mask;
    }

    /// <summary>Eight lines of the switch bank, as one column of a switch matrix.</summary>
    internal byte SwitchColumn(int column) => (byte)(_switchBank >> (column * 8));

    internal void SetSwitchColumn(int column, byte levels)
        => _switchBank = (_switchBank & ~(0xFFu << (column * 8))) | ((uint)levels << (column * 8));

    /// <summary>The lamp matrix, one row a column.</summary>
    public uint[] SnapshotLampMatrix() => (uint[])_rows.Clone();

    /// <summary>The lamp matrix as the bytes the scan reads out.</summary>
    public byte[] SnapshotLampBlock()
    {
        var bytes = new byte[_rows.Length * 4];
        for (var row = 0; row < _rows.Length; row++)
        {
            BitConverter.TryWriteBytes(bytes.AsSpan(row * 4), _rows[row]);
        }

        return bytes;
    }

    /// <summary>Each named lamp's level, lit at 1 and dark at 0, with the matrix it is read from.</summary>
    public NamedLampLevels SnapshotNamedLampLevels()
    {
        var levels = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, lamp) in _lamps)
        {
            var lit = lamp.Auxiliary is { } line ? ((OutputLinesSeenHigh >> line.Line) & 1) != 0 ^ line.ActiveLow
                : lamp is { Column: { } column and >= 0 and < MatrixColumns, Line: { } cell } && (_rows[column] & (1u << cell)) != 0;
            levels[name] = lit ? 1d : 0d;
        }

        return new NamedLampLevels(levels, SnapshotLampMatrix(), new OutputLineLevels(OutputLinesSeenHigh), _lamps);
    }

    /// <summary>Each LED digit's glyph, with a <c>.</c> after it where its point is lit.</summary>
    public IReadOnlyList<string> SnapshotLedDigits()
        => [.. LedDigits.Select(digit =>
        {
            var code = digit.MatrixRow is >= 0 and < MatrixColumns ? (byte)(_rows[digit.MatrixRow] >> digit.ColumnShift) : (byte)0;
            return (code & 0x80) != 0 ? $"{SevenSegmentFont.Decode(code)}." : SevenSegmentFont.Decode(code).ToString();
        })];
}

/// <summary>One reel the FPGA drives. Running no program, it is never stepped or homed.</summary>
public sealed class PlutoReel(int index, int symbolCount, int stepsPerSymbol)
{
    public int Index { get; } = index;
    public int SymbolCount { get; } = symbolCount;
    public int StepsPerSymbol { get; } = stepsPerSymbol;
    public int Position { get; internal set; }
    public bool HomingComplete { get; internal set; }
    public long TotalStepCount { get; internal set; }
}

/// <summary>The display the program writes to, and the bytes it sent down the wire.</summary>
public sealed class PlutoDisplay
{
    private readonly List<byte> _recent = [];

    /// <summary>What the display shows.</summary>
    public string Text { get; internal set; } = string.Empty;

    /// <summary>The bytes most recently sent to the display.</summary>
    public IReadOnlyList<byte> SnapshotRecentDisplayBytes() => [.. _recent];
}

/// <summary>The security meter's serial line.</summary>
public sealed class PlutoSecurityMeter
{
    /// <summary>The exchanges the program has made with the meter.</summary>
    public IReadOnlyList<CcTalkExchange> Exchanges { get; } = [];
}
