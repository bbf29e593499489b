using System.Globalization;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Core.Boards.Electrocoin.Autoplay;

/// <summary>How George plays.</summary>
public enum GeorgePlayStyle
{
    /// <summary>Plays on, collecting at zero credit where asked to.</summary>
    Normal,
    /// <summary>Holds the reels that line up a pair when holds are offered.</summary>
    BestStrategy,
    /// <summary>Collects every win at once.</summary>
    RejectWins,
    /// <summary>Plays for a soak: feeds coins and never collects.</summary>
    Soak,
}

/// <summary>
/// George, the Electrocoin autoplayer. Engaged, he reads the game through its profile - the credit,
/// bank, spin trigger and hold cells, and the deck lamps - and plays it: a coin when the credit is
/// out, start when the start lamp prompts (after a little jitter), holds as his style has it, and a
/// collect where his style or the operator asks. He counts a game each time the reels stop, lets go
/// at his spin limit, and gives up on a machine that will not start a game.
/// Written against the machine, so he sits in the Layout project under Core's namespace.
/// </summary>
public sealed class George : IAutoplay
{
    /// <summary>How long a button is held down.</summary>
    public const long PressMs = 120;

    /// <summary>How long George waits for a game to start after pressing start before calling the machine stuck.</summary>
    public const long StuckMs = 120_000;

    private readonly Machine _machine;
    private readonly Random _random;
    private CabinetButton? _held;
    private long _releaseAtMs;
    private long _nextActionMs;
    private long? _startDueMs;
    private long _lastGameMs;
    private bool _wasSpinning;
    private int _lastBank;

    public George(Machine machine, uint? seed = null)
    {
        _machine = machine ?? throw new ArgumentNullException(nameof(machine));
        _random = seed is uint s ? new Random((int)s) : new Random();
    }

    /// <summary>Where a line a game is written, where anywhere.</summary>
    public string? LogPath { get; set; }

    /// <summary>The most George waits, at random, before pressing start.</summary>
    public long StartJitterMaxMs { get; set; }

    /// <summary>Whether nudges are taken in a random order.</summary>
    public bool ShuffleNudgeOrder { get; set; }

    /// <summary>Whether George collects the bank when the credit runs out rather than feeding a coin.</summary>
    public bool CollectAtZeroCredit { get; set; }

    /// <summary>Whether George waits while another club station plays its feature.</summary>
    public bool YieldToPeerFeature { get; set; }

    /// <summary>Whether another club station is in its feature.</summary>
    public Func<bool>? PeerFeatureActive { get; set; }

    public GeorgePlayStyle PlayStyle { get; set; } = GeorgePlayStyle.Normal;

    /// <summary>The games after which George lets go by himself; null for no limit.</summary>
    public int? StopAfterSpins { get; set; }

    public int? StopAfterGames
    {
        get => StopAfterSpins;
        set => StopAfterSpins = value;
    }

    /// <summary>Raised when George lets go at his spin limit.</summary>
    public event Action? SpinLimitReached;

    /// <summary>Raised when George gives up on a machine that will not start a game.</summary>
    public event Action? MachineStuckDetected;

    public bool IsEngaged { get; private set; }
    public int GamesPlayed { get; private set; }
    public string Status { get; private set; } = "idle";

    /// <summary>Coins George has fed the machine.</summary>
    public long CoinsInserted { get; private set; }

    public void Engage()
    {
        if (IsEngaged) return;
        IsEngaged = true;
        GamesPlayed = 0;
        _lastGameMs = _machine.ElapsedMs;
        _nextActionMs = _machine.ElapsedMs;
        _wasSpinning = Spinning;
        _lastBank = Bank;
        Status = "playing";
    }

    public void Disengage()
    {
        Release();
        IsEngaged = false;
        Status = "idle";
    }

    public void Tick()
    {
        if (!IsEngaged) return;
        long now = _machine.ElapsedMs;
        if (_held is not null)
        {
            if (now >= _releaseAtMs) Release();
            return;
        }

        bool spinning = Spinning;
        if (_wasSpinning && !spinning) GameEnded(now);
        _wasSpinning = spinning;
        if (!IsEngaged) return;
        if (spinning) { _lastGameMs = now; return; }

        if (now - _lastGameMs > StuckMs)
        {
            Disengage();
            Status = "stopped: the machine started no game";
            MachineStuckDetected?.Invoke();
            return;
        }
        if (YieldToPeerFeature && PeerFeatureActive?.Invoke() == true)
        {
            Status = "waiting for another station's feature";
            return;
        }
        if (now < _nextActionMs) return;

        int bank = Bank;
        if (PlayStyle == GeorgePlayStyle.RejectWins && bank > _lastBank)
        {
            _lastBank = bank;
            Press(CabinetButton.Collect, now, "collecting a win");
            return;
        }
        _lastBank = bank;

        var watch = _machine.Peripherals.LampWatch;
        if (HoldsOffered && PlayStyle == GeorgePlayStyle.BestStrategy && PairReel() is int reel && !watch.HoldLamp(reel))
        {
            Press(reel switch { 0 => CabinetButton.Hold1, 1 => CabinetButton.Hold2, _ => CabinetButton.Hold3 }, now, "holding a pair");
            return;
        }
        if (Credit is 0 or null && !watch.StartPrompted)
        {
            if (CollectAtZeroCredit && PlayStyle != GeorgePlayStyle.Soak && bank > 0)
            {
                Press(CabinetButton.Collect, now, "collecting at zero credit");
                return;
            }
            FeedCoin(now);
            return;
        }
        if (watch.StartPrompted || Credit > 0)
        {
            _startDueMs ??= now + (StartJitterMaxMs > 0 ? _random.NextInt64(StartJitterMaxMs + 1) : 0);
            Press(CabinetButton.Start, _startDueMs.Value, "starting a game");
        }
    }

    private bool Spinning => _machine.Profile.GeorgeCells.SpinTrigger is var cell and not 0 && _machine.ReadMemory(cell) == 0xFF;

    private int? Credit => _machine.Profile.GeorgeCells.Credit(_machine);

    private int Bank
    {
        get
        {
            var cells = _machine.Profile.GeorgeCells;
            if (cells.Bank == 0) return 0;
            return _machine.ReadMemory(cells.Bank) | (cells.BankIs16Bit ? _machine.ReadMemory((ushort)(cells.Bank + 1)) << 8 : 0);
        }
    }

    private bool HoldsOffered
    {
        get
        {
            var cells = _machine.Profile.GeorgeCells;
            if (cells.HoldsOffered == 0) return cells.HoldOfferFromLamp && _machine.Peripherals.LampWatch.HoldOffered;
            byte value = _machine.ReadMemory(cells.HoldsOffered);
            return cells.HoldsOfferedIsNonZeroCount ? value != 0 : value == cells.HoldsOfferedValue;
        }
    }

    /// <summary>The first reel of a pair showing the same symbol on the win line, or null.</summary>
    private int? PairReel()
    {
        if (_machine.Profile.ReelBands is not { } bands) return null;
        var centre = bands.CentreSymbols([.. _machine.Peripherals.Reels.Select(r => r.Position)]);
        for (int a = 0; a < centre.Length; a++)
            for (int b = a + 1; b < centre.Length; b++)
                if (centre[a] == centre[b]) return a;
        return null;
    }

    private void FeedCoin(long now)
    {
        var coin = Enum.GetValues<CoinDenomination>().Distinct()
            .Where(c => _machine.Profile.Coins.For(c) is not null).OrderBy(CoinDenominations.Pence)
            .Select(c => (CoinDenomination?)c).FirstOrDefault();
        if (coin is not { } c1 || !_machine.InsertCoin(c1))
        {
            Status = "waiting: the machine takes no coin";
            _nextActionMs = now + 1000;
            return;
        }
        CoinsInserted++;
        Status = "feeding a coin";
        _nextActionMs = now + 500;
    }

    private void Press(CabinetButton button, long at, string status)
    {
        if (at > _machine.ElapsedMs)
        {
            _nextActionMs = at;
            return;
        }
        _machine.PressButton(button);
        _startDueMs = null;
        _held = button;
        _releaseAtMs = _machine.ElapsedMs + PressMs;
        _nextActionMs = _releaseAtMs + PressMs;
        Status = status;
    }

    private void Release()
    {
        if (_held is { } button) _machine.ReleaseButton(button);
        _held = null;
    }

    private void GameEnded(long now)
    {
        GamesPlayed++;
        _lastGameMs = now;
        if (LogPath is { Length: > 0 } path)
        {
            try
            {
                File.AppendAllText(path, string.Create(CultureInfo.InvariantCulture,
                    $"{now},{GamesPlayed},{Credit?.ToString(CultureInfo.InvariantCulture) ?? "-"},{Bank},{PlayStyle}{Environment.NewLine}"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        if (StopAfterSpins is int limit && GamesPlayed >= limit)
        {
            Disengage();
            Status = $"stopped after {GamesPlayed} games";
            SpinLimitReached?.Invoke();
        }
    }
}
