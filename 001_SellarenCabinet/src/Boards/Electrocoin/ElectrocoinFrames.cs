using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Devices;
using Sellaren.Core.Devices.SegmentDisplays;
using Sellaren.Layout.Boards.Electrocoin;

namespace Sellaren.Cabinet.Boards.Electrocoin;

/// <summary>
/// A board family's emulated CPU hands over an <see cref="ElectrocoinFrame"/> — its reels, frames,
/// lamps, displays, its power-up and self-test progress and its tubes — and this turns it into the
/// one neutral <see cref="CabinetFrame"/> this host has always presented, carrying the family's
/// state on <see cref="CabinetFrame.BoardState"/> so the machine-specific views can still reach it.
/// </summary>
public sealed class ElectrocoinFrames
{
    /// <summary>
    /// The last map built, keyed by the three grid lengths, so that frames of an unchanged shape
    /// share one map and it is rebuilt only when a length changes.
    /// </summary>
    private (int Columns, int Strobes, int Alpha, DisplayMap Map)? _lastMap;

    /// <summary>The credit display is channel 13.</summary>
    public const int CreditChannel = 13;
    /// <summary>The bank display is channel 15.</summary>
    public const int BankChannel = 15;
    /// <summary>The alpha display is channel 81.</summary>
    public const int AlphaChannel = 81;
    /// <summary>Every token is one 20p coin.</summary>
    public const int TokenPence = 20;

    /// <summary>Wraps the frame in a neutral cabinet frame.</summary>
    public CabinetFrame Wrap(ElectrocoinFrame frame, long sequence, long cycles, long clockHz,
                             bool paused, bool coinLockout, bool tokenHopperFitted,
                             ElectrocoinSlideSource slides = ElectrocoinSlideSource.None,
                             int secondHopperCoinPence = TokenPence,
                             int thirdTubeCoinPence = 0)
    {
        ArgumentNullException.ThrowIfNull(frame);

        // One span however many grids, because the map addresses it with offsets.
        byte[] displays = new byte[frame.Columns.Length + frame.Strobes.Length + frame.AlphaDigits.Length];
        // The grids are packed in a fixed order: columns, then strobes, then alpha. MapFor's
        // offsets depend on that order; with 8 columns, 6 strobes and 16 alpha cells, bank is
        // cells 8..13 and alpha is cells 14..29.
        int i = 0;
        foreach (byte[] grid in new[] { frame.Columns, frame.Strobes, frame.AlphaDigits })
            foreach (byte cells in grid)
                displays[i++] = SegmentOrder.FromCabinetOrder(cells);

        var snapshot = new CabinetSnapshot(cycles,
                                           frame.Lamps,
                                           displays,
                                           string.Empty,
                                           31,
                                           frame.ReelPositions)
        {
            LampLevels = Levels(frame.Lamps, frame.LampsFull),
            HopperCoinsPaid = tokenHopperFitted
                ? new[] { frame.HopperCoinsPaid, frame.TokenHopperCoinsPaid }
                : new[] { frame.HopperCoinsPaid },
        };
        // The main hopper is always first, at 100p a coin. The token hopper follows only when
        // fitted, valued at secondHopperCoinPence (20p unless given), in the same order as
        // HopperCoinsPaid above.
        IReadOnlyList<HopperReading> hoppers = tokenHopperFitted
            ? new[] { new HopperReading(frame.HopperCoinsPaid, frame.HopperMotorOn, 100),
                      new HopperReading(frame.TokenHopperCoinsPaid, frame.TokenHopperMotorOn, secondHopperCoinPence) }
            : new[] { new HopperReading(frame.HopperCoinsPaid, frame.HopperMotorOn, 100) };
        // The wagered total is kept in ten-pence units, so 37 becomes 370p. A price of zero or
        // less is reported as no stake rather than 0p.
        return new CabinetFrame(sequence, snapshot, clockHz, new[] { frame.MechanicalMeterPulses },
                                CoinsInPence: frame.WageredTenP * 10L,
                                CoinsReturned: frame.CoinsReturned,
                                CreditPence: frame.CreditPence,
                                BankPence: frame.BankPence,
                                StakePence: frame.PricePence > 0 ? frame.PricePence : null,
                                TargetPercent: frame.TargetPercent,
                                PacePercent: frame.PacePercent,
                                Paused: paused,
                                CoinLockout: coinLockout)
        {
            // The third tube is listed only when its coin value is positive, and it never reports
            // a running motor.
            Hoppers = hoppers,
            PayoutInstruments = thirdTubeCoinPence > 0
                ? new[] { new HopperReading(frame.PoundCoinsDispensed, frame.HopperMotorOn, 100),
                          new HopperReading(frame.TokenCoinsDispensed, frame.TokenHopperMotorOn, secondHopperCoinPence),
                          new HopperReading(frame.ThirdTubeCoinsPaid, false, thirdTubeCoinPence) }
                : new[] { new HopperReading(frame.PoundCoinsDispensed, frame.HopperMotorOn, 100),
                          new HopperReading(frame.TokenCoinsDispensed, frame.TokenHopperMotorOn, secondHopperCoinPence) },
            CoinsAccepted = frame.CoinsToHopper + frame.CoinsToCashbox,
            CoinsToCashbox = frame.CoinsToCashbox,
            PayoutSlides = Slides(frame, slides),
            DisplaysSettled = frame.IsStable,
            BoardState = frame,
            GamesPlayed = frame.GamesPlayed,
            Displays = MapFor(frame.Columns.Length, frame.Strobes.Length, frame.AlphaDigits.Length),
            LampsScan = frame.LampsPwmPhase,
        };
    }

    // How a board with no account-money meters reports its payout, for the pager the slides own.
    private PayoutSlideReading? Slides(ElectrocoinFrame frame, ElectrocoinSlideSource source)
    {
        switch (source)
        {
            // The third tube's coins are added to the token side, so the reading stays two-sided
            // however many tubes there are.
            case ElectrocoinSlideSource.Tubes:
                return new PayoutSlideReading(frame.CashTubeCoinsPaid,
                                              frame.TokenTubeCoinsPaid + frame.ThirdTubeCoinsPaid,
                                              true, "cash tube", "token tube");
            case ElectrocoinSlideSource.PayoutMeters:
                return new PayoutSlideReading(frame.PoundCoinsDispensed, frame.TokenCoinsDispensed, true,
                                              "payout slide", "payout slide");
            case ElectrocoinSlideSource.BankDisplay:
                // Every Wrap samples the bank display once. The count therefore relies on this
                // instance seeing each frame of its one board in turn.
                CountBankDisplay(frame);
                return new PayoutSlideReading(_bankSlideCoins, 0, false, "bank display", "bank display");
            default:
                return null;
        }
    }

    /// <summary>
    /// The bank display, counted as it goes. Every fall in its settled number counts as a coin,
    /// sampled once per snapshot; an unsettled or illegible display is skipped.
    /// </summary>
    private void CountBankDisplay(ElectrocoinFrame frame)
    {
        // An unsettled frame changes neither the count nor the last value, so a number caught
        // mid-change cannot register as a fall.
        if (!frame.IsStable)
            return;
        int shown = DecodeBankDisplay(frame.Strobes);
        // Only a fall between two legible readings counts, and it counts as one coin however
        // large: 50 then 40 adds one, 50 then 30 also adds one, and a rise adds none. The first
        // legible reading only sets the baseline.
        if (shown >= 0 && _lastBankShown >= 0 && shown < _lastBankShown)
            _bankSlideCoins++;
        if (shown >= 0)
            _lastBankShown = shown;
    }

    /// <summary>
    /// Counting state lives on this instance, so a new ElectrocoinFrames starts at zero and needs
    /// one legible reading before any fall can count.
    /// </summary>
    private long _bankSlideCoins;
    private int _lastBankShown = -1;

    /// <summary>The bank display's whole number, or -1 where it carries an illegible cell.</summary>
    public static int DecodeBankDisplay(byte[] strobes)
    {
        ArgumentNullException.ThrowIfNull(strobes);
        int value = 0;
        bool any = false;
        // The last strobe is the most significant digit.
        for (int i = strobes.Length - 1; i >= 0; i--)
        {
            char c = ElectrocoinSegments.DecodeDigit(strobes[i]);
            // A blank is skipped wherever it sits, so the digits on either side join up. Cells
            // decoding to '5', '2', ' ', '1' give 125, because index 0 is the least significant
            // digit.
            if (c == ' ')
                continue;
            // Any non-digit, non-blank character makes the whole reading -1, even if every other
            // cell is legible.
            if (c is < '0' or > '9')
                return -1;
            value = value * 10 + (c - '0');
            any = true;
        }
        // An all-blank or empty display gives -1 rather than 0, so a dark display never reads as a
        // fall to zero.
        return any ? value : -1;
    }

    /// <summary>Per-lamp levels, full or half on, or <c>null</c> where nothing needs them.</summary>
    public static byte[]? Levels(byte[] lamps, byte[]? full)
    {
        ArgumentNullException.ThrowIfNull(lamps);
        if (full is null)
            return null;

        // Each lamp byte holds eight lamps, bit 0 first, so level i comes from byte i/8, bit i%8.
        // For example, i = 13 reads byte 1, mask 0x20.
        byte[] levels = new byte[lamps.Length * 8];
        for (int i = 0; i < levels.Length; i++)
        {
            int channel = i >> 3;
            int bit = 1 << (i & 7);
            // Full on takes precedence and gives 255; plain on gives 128; off gives 0. Bytes past
            // the end of a shorter full array fall back to the plain lamp bits.
            if (channel < full.Length && (full[channel] & bit) != 0)
                levels[i] = 255;
            else if ((lamps[channel] & bit) != 0)
                levels[i] = 128;
        }
        return levels;
    }

    private DisplayMap MapFor(int columns, int strobes, int alpha)
    {
        if (_lastMap is { } last && last.Columns == columns && last.Strobes == strobes && last.Alpha == alpha)
            return last.Map;
        // The credit channel and the fallback for unmapped channels both read the column cells
        // from offset 0. Bank reads the strobes, and alpha reads the cells after both.
        var blank = new SegmentSource(0, columns);
        var display = new DisplayMap(
            new Dictionary<int, SegmentSource>
            {
                [CreditChannel] = blank,
                [BankChannel] = new(columns, strobes),
                [AlphaChannel] = new(columns + strobes, alpha),
            },
            blank);
        _lastMap = (columns, strobes, alpha, display);
        return display;
    }
}
