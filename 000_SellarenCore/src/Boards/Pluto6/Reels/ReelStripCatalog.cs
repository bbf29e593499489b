using System.Globalization;

namespace Sellaren.Core.Boards.Pluto6.Reels;

/// <summary>One reel's strip: the bank of artwork it draws from, its stops in payline order, and how it is aligned.</summary>
/// <param name="HandEntered">Whether an operator entered the strip by hand.</param>
/// <param name="RestingStep">The step within a stop the reel rests on; null where not known.</param>
/// <param name="IndexOffset">The stop on the payline when the reel sits at its home step.</param>
public sealed record ReelStripDefinition(
    int RomReelIndex, string Bank, IReadOnlyList<string> Symbols, bool HandEntered = false,
    int? RestingStep = null, int IndexOffset = 0)
{
    /// <summary>The stops on the strip.</summary>
    public int SymbolCount => Symbols.Count;
}

/// <summary>A symbol a strip shows, and the picture file that shows it.</summary>
public sealed record ReelStripSymbol(string Name, string Asset);

/// <summary>Where a reel stands in its strip: the stop on the payline, and how far the next one has slid toward it.</summary>
public readonly record struct ReelSymbolWindow(int PaintIndex, double ScrollFraction);

/// <summary>The key a symbol's picture is themed under: program, bank and symbol.</summary>
public static class ReelSymbolKey
{
    public static string For(string program, string bank, string symbol) => $"{program}/{bank}/{symbol}";
}

/// <summary>
/// A program's reel strips as the cabinet draws them, and the rules that turn a reel's step
/// position into the stops on show.
/// </summary>
public sealed class ReelStripCatalog
{
    private readonly IReadOnlyDictionary<int, ReelStripDefinition> _reels;
    private readonly IReadOnlyDictionary<(string Bank, string Name), string> _assets;

    public ReelStripCatalog(string program, IEnumerable<ReelStripDefinition> reels,
        IReadOnlyDictionary<(string Bank, string Name), string>? assets = null)
    {
        Program = program ?? throw new ArgumentNullException(nameof(program));
        Reels = [.. reels.OrderBy(reel => reel.RomReelIndex)];
        _reels = Reels.ToDictionary(reel => reel.RomReelIndex);
        _assets = assets ?? new Dictionary<(string, string), string>();
    }

    /// <summary>The program the strips belong to; symbol keys are made under it.</summary>
    public string Program { get; }

    /// <summary>Every reel with a strip, in reel order.</summary>
    public IReadOnlyList<ReelStripDefinition> Reels { get; }

    public bool TryGetReel(int reel, out ReelStripDefinition? definition) => _reels.TryGetValue(reel, out definition);

    /// <exception cref="KeyNotFoundException">The catalogue has no strip for the reel.</exception>
    public ReelStripDefinition GetReel(int reel)
        => _reels.TryGetValue(reel, out var definition)
            ? definition
            : throw new KeyNotFoundException($"{Program} has no strip for reel {reel + 1}.");

    /// <summary>A symbol of a reel's bank and its picture: the one the catalogue gives, else <c>{bank}_{symbol}.png</c>.</summary>
    public ReelStripSymbol GetSymbol(int reel, string name)
    {
        var bank = GetReel(reel).Bank;
        return new ReelStripSymbol(name, _assets.TryGetValue((bank, name), out var asset) ? asset : $"{bank}_{name}.png");
    }

    /// <summary>The theme key of a symbol on a reel.</summary>
    public string SymbolKey(int reel, string name) => ReelSymbolKey.For(Program, GetReel(reel).Bank, name);

    /// <summary>The stop at <paramref name="index"/>, counted round the strip either way.</summary>
    public string SymbolNameAt(int reel, int index)
    {
        var symbols = GetReel(reel).Symbols;
        return symbols.Count == 0 ? string.Empty : symbols[Wrap(index, symbols.Count)];
    }

    /// <summary>
    /// The window a reel of <paramref name="symbolCount"/> stops of <paramref name="stepsPerSymbol"/>
    /// steps shows at <paramref name="steps"/>: the step it rests on is where a stop sits square on
    /// the payline, and its home step shows the strip's home stop. <paramref name="drawnPosition"/>
    /// moves the strip by whole stops.
    /// </summary>
    public ReelSymbolWindow MapPosition(int reel, int steps, int symbolCount, int stepsPerSymbol, int drawnPosition)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stepsPerSymbol);
        var strip = GetReel(reel);
        var stops = (double)(steps - (strip.RestingStep ?? 0)) / stepsPerSymbol;
        var whole = (int)Math.Floor(stops);
        return new ReelSymbolWindow(Wrap(whole + strip.IndexOffset + drawnPosition, Math.Max(1, strip.SymbolCount)), stops - whole);
    }

    /// <summary>
    /// As <see cref="MapPosition"/>, for a strip whose stop count differs from the reel's own: the
    /// share of a turn the reel has made is laid over the strip's stops.
    /// </summary>
    public ReelSymbolWindow MapPositionOnto(int reel, double position, int symbolCount, int stepsPerSymbol, int drawnPosition)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(symbolCount * stepsPerSymbol);
        var strip = GetReel(reel);
        var turn = (position - (strip.RestingStep ?? 0)) / (symbolCount * stepsPerSymbol);
        var stops = (turn - Math.Floor(turn)) * strip.SymbolCount;
        var whole = (int)Math.Floor(stops);
        return new ReelSymbolWindow(Wrap(whole + strip.IndexOffset + drawnPosition, Math.Max(1, strip.SymbolCount)), stops - whole);
    }

    /// <summary>A position read from the other end of the reel, for a window that paints the strip mirrored.</summary>
    public double ReversedPosition(int reel, double position, int symbolCount, int stepsPerSymbol)
    {
        var rest = GetReel(reel).RestingStep ?? 0;
        return symbolCount * stepsPerSymbol - (position - rest) + rest;
    }

    /// <summary>
    /// A one-reel catalogue for a band cut from a picture: its stops are named by their number on
    /// the band (<c>"0"</c>, <c>"1"</c>...), slot 0 showing stop <paramref name="bandStart"/>.
    /// <paramref name="full"/> is the reel's own stop count; a band of another length wraps round it
    /// as the strip does.
    /// </summary>
    public static ReelStripCatalog ForBand(string program, string imageName, int reel, int length,
        int? restingStep, int indexOffset, int full, int bandStart)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);
        var stops = Enumerable.Range(0, length)
            .Select(slot => Wrap(slot + bandStart, length).ToString(CultureInfo.InvariantCulture))
            .ToArray();
        return new ReelStripCatalog(program,
            [new ReelStripDefinition(reel, $"band-{imageName}", stops, HandEntered: true, restingStep, indexOffset)]);
    }

    private static int Wrap(int index, int count) => ((index % count) + count) % count;
}
