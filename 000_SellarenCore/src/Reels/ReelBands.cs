namespace Sellaren.Core.Reels;

/// <summary>
/// The symbol bands of a machine's reels: the symbol at each stop of each
/// reel, and how many motor steps one stop takes, so a reel's step position
/// reads as a (fractional) stop.
/// </summary>
public sealed class ReelBands
{
    private readonly ReelSymbol[][] _bands;

    private ReelBands(ReelSymbol[][] bands, int stepsPerSymbol, int stepsPerRevolution, bool isPlaceholder)
    {
        _bands = bands;
        StepsPerSymbol = stepsPerSymbol;
        StepsPerRevolution = stepsPerRevolution;
        IsPlaceholder = isPlaceholder;
    }

    /// <summary>How many reels the bands cover.</summary>
    public int ReelCount => _bands.Length;

    /// <summary>How many stops each band has.</summary>
    public int SymbolsPerReel => _bands.Length == 0 ? 0 : _bands[0].Length;

    /// <summary>Motor steps from one stop to the next.</summary>
    public int StepsPerSymbol { get; }

    /// <summary>Motor steps in one turn of the reel.</summary>
    public int StepsPerRevolution { get; }

    /// <summary>Whether the bands stand in for an unknown band: each stop shows its own number.</summary>
    public bool IsPlaceholder { get; }

    /// <summary>
    /// Bands for a machine whose real band is not known: every reel shows
    /// stops 0 to <paramref name="symbols"/> - 1 in order.
    /// </summary>
    public static ReelBands Placeholder(int reels, int symbols = 16, int stepsPerSymbol = 6)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(reels);
        ArgumentOutOfRangeException.ThrowIfLessThan(symbols, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(stepsPerSymbol, 1);
        var bands = new ReelSymbol[reels][];
        for (var reel = 0; reel < reels; reel++)
        {
            bands[reel] = Enumerable.Range(0, symbols).Select(i => (ReelSymbol)i).ToArray();
        }
        return new ReelBands(bands, stepsPerSymbol, symbols * stepsPerSymbol, isPlaceholder: true);
    }

    /// <summary>
    /// Bands from each reel's symbol codes in stop order. The turn is
    /// <paramref name="stepsPerRevolution"/> steps, or a whole number of
    /// stops when it is not given.
    /// </summary>
    /// <exception cref="ArgumentException">The reels' bands are of different lengths, or empty.</exception>
    public static ReelBands FromCodes(IReadOnlyList<IReadOnlyList<int>> codes, int stepsPerSymbol, int? stepsPerRevolution = null)
    {
        ArgumentNullException.ThrowIfNull(codes);
        ArgumentOutOfRangeException.ThrowIfLessThan(stepsPerSymbol, 1);
        var stops = codes.Count == 0 ? 0 : codes[0].Count;
        if (stops == 0 || codes.Any(band => band.Count != stops))
        {
            throw new ArgumentException("Every reel needs a band of the same, non-zero number of stops.", nameof(codes));
        }
        var turn = stepsPerRevolution ?? stops * stepsPerSymbol;
        ArgumentOutOfRangeException.ThrowIfLessThan(turn, stops, nameof(stepsPerRevolution));
        var bands = codes.Select(band => band.Select(code => (ReelSymbol)code).ToArray()).ToArray();
        return new ReelBands(bands, stepsPerSymbol, turn, isPlaceholder: false);
    }

    /// <summary>The symbol at a stop of a reel; the stop wraps round the band.</summary>
    public ReelSymbol SymbolAt(int reel, int index)
    {
        var band = _bands[reel];
        return band[((index % band.Length) + band.Length) % band.Length];
    }

    /// <summary>A step position as a stop on the band, from 0 up to (not including) <see cref="SymbolsPerReel"/>.</summary>
    public double BandFraction(double steps)
    {
        var turn = StepsPerRevolution;
        var wrapped = ((steps % turn) + turn) % turn;
        return wrapped * SymbolsPerReel / turn;
    }

    /// <summary>The symbol each reel shows on the centre line, from the reels' step positions.</summary>
    public ReelSymbol[] CentreSymbols(IReadOnlyList<int> positions)
    {
        ArgumentNullException.ThrowIfNull(positions);
        var centre = new ReelSymbol[Math.Min(positions.Count, ReelCount)];
        for (var reel = 0; reel < centre.Length; reel++)
        {
            var stop = (int)Math.Round(BandFraction(positions[reel]), MidpointRounding.AwayFromZero) % SymbolsPerReel;
            centre[reel] = SymbolAt(reel, stop);
        }
        return centre;
    }
}
