namespace Sellaren.Core.Boards.Pluto6.Programs;

/// <summary>
/// What is known about one Pluto 6 program, filed under the digest of its image: its title and
/// role, the plugs it was watched accepting, its panel buttons, named lamps, LED digits and reels.
/// </summary>
public sealed record ProgramRecord
{
    /// <summary>The image digest the record is filed under (<c>S19Image.Sha256</c>).</summary>
    public string Sha256 { get; init; } = "";

    /// <summary>The program's title.</summary>
    public string Title { get; init; } = "";

    /// <summary>What part the program plays in a cabinet.</summary>
    public ProgramRole Role { get; init; }

    /// <summary>A plug set the program was watched accepting; null where none was.</summary>
    public ProgramPlugSet? Plugs { get; init; }

    /// <summary>The program's panel buttons and the lines they are wired to.</summary>
    public IReadOnlyList<ProgramButtonDefinition>? Buttons { get; init; }

    /// <summary>The program's named lamps.</summary>
    public IReadOnlyDictionary<string, CabinetLampDefinition>? Lamps { get; init; }

    /// <summary>The LED digits the program drives.</summary>
    public ProgramLeds? Leds { get; init; }

    /// <summary>The reel strips, detected and entered by hand.</summary>
    public ProgramReelStrips? Strips { get; init; }

    /// <summary>Each reel's mechanism as the program drives it.</summary>
    public IReadOnlyList<ProgramReel>? Reels { get; init; }

    /// <summary>Reel alignments an operator set by hand, over the program's own.</summary>
    public IReadOnlyList<ProgramReelAlignment>? HandSetAlignments { get; init; }
}

/// <summary>A plug set a program was watched accepting.</summary>
/// <param name="Note">Where and how it was seen.</param>
public sealed record ProgramPlugSet(int PercentageKey, int StakeKey, int JackpotKey, string Note = "");

/// <summary>A panel button: the input it presses, its legend and the switch-bank line it is wired to.</summary>
/// <param name="ScanRow">The scan row it answers on; null for every row.</param>
public sealed record ProgramButtonDefinition(string Input, string Label, int Line, int? ScanRow = null);

/// <summary>The LED digits a program drives, in display order.</summary>
public sealed record ProgramLeds(IReadOnlyList<ProgramLedDigit> Digits);

/// <summary>One LED digit: the lamp-matrix row it is driven from and where its segments sit in the row.</summary>
public sealed record ProgramLedDigit(int MatrixRow, int ColumnShift);

/// <summary>A program's reel strips: those read off the program, those an operator entered, and the symbols an operator added.</summary>
public sealed record ProgramReelStrips
{
    /// <summary>The strips read off the program.</summary>
    public IReadOnlyList<ProgramReelStrip> Strips { get; init; } = [];

    /// <summary>The strips entered by hand, each over the detected strip of its reel.</summary>
    public IReadOnlyList<ProgramReelStrip>? Manual { get; init; }

    /// <summary>The symbols added to a bank by hand.</summary>
    public IReadOnlyList<ProgramReelSymbolDefinition>? ManualSymbols { get; init; }

    /// <summary>Symbols renamed by hand, read over any catalogue's names.</summary>
    public IReadOnlyList<ProgramReelSymbolRename>? Renames { get; init; }
}

/// <summary>One reel's strip: the bank of artwork it draws from and its stops, payline order.</summary>
public sealed record ProgramReelStrip(int RomReelIndex, string Bank, IReadOnlyList<string> Symbols);

/// <summary>A symbol of a bank, and the picture that shows it.</summary>
public sealed record ProgramReelSymbolDefinition(string Bank, string Name, string Asset = "");

/// <summary>A bank's symbol renamed by hand.</summary>
public sealed record ProgramReelSymbolRename(string Bank, string From, string To);

/// <summary>One reel as the program drives it.</summary>
/// <param name="Symbols">The stops on the band.</param>
/// <param name="StepsPerSymbol">The motor steps from one stop to the next.</param>
/// <param name="HomeOffset">The stop on the payline when the reel sits at its home step.</param>
/// <param name="RestingStep">The step within a stop the reel rests on; null where not known.</param>
public sealed record ProgramReel(int RomReelIndex, int Symbols, int StepsPerSymbol, int HomeOffset = 0, int? RestingStep = null);

/// <summary>A reel alignment set by hand.</summary>
public sealed record ProgramReelAlignment(int RomReelIndex, int HomeOffset, int? RestingStep);
