/*
 * Runs one Electrocoin machine as a seat on a simulated punters floor. The constructor builds the
 * machine at once from the ROM and profile in the spec and restores any saved battery image. A
 * build failure is kept as the reason the seat cannot be driven. Boot must run before play: it
 * commissions the machine and lets a warm-up period pass. Each session then inserts coins and
 * presses start, and it reads the games played from the cabinet meters. At handover the machine
 * collects its credit and can save its battery image.
 */
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Harness.Soak;
using Sellaren.Core.Boards.Electrocoin.Storage;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Core.Punters;

/// <summary>
/// An Electrocoin machine on a punters floor. It boots from its battery, and a punter feeds it
/// the smallest coin its loom takes, presses start and lets each game run, until the bankroll or
/// the patience runs out; the games are counted by the machine's own meters. Written against the
/// machine, so it sits in the Layout project under Core's namespace.
/// </summary>
public sealed class FloorMachine : FloorSeat
{
    /// <summary>Board time one game is given to play out.</summary>
    private const long GameMs = 4_000;
    /// <summary>Board time run in one go.</summary>
    private const long SliceMs = 20;

    /// <summary>
    /// _refusal doubles as the drivable flag: null means the machine was built and can be played.
    /// </summary>
    private readonly FloorMachineSpec _spec;
    private readonly IFloorPersistence? _persistence;
    private readonly ElectrocoinBoardOptions _options;
    private Machine? _machine;
    private CabinetMeters? _meters;
    private string? _refusal;
    private bool _booted;

    public FloorMachine(FloorMachineSpec spec, IFloorPersistence? persistence, ElectrocoinBoardOptions options) : base(spec.Name)
    {
        _spec = spec ?? throw new ArgumentNullException(nameof(spec));
        _persistence = persistence;
        _options = options ?? ElectrocoinBoardOptions.Default;
        BoardName = spec.Profile.Name;
        RebuildBoard();
    }

    public override bool Drivable => _refusal is null;

    public override string? NotSeatedReason => _refusal;

    public override IBoard? LiveBoard => _machine;

    public override void Boot(PuntersConfig cfg, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(cfg);
        // Boot runs only once per build. RebuildBoard clears _booted, so a rebuilt machine is
        // commissioned again.
        if (_booted || _machine is not { } machine) return;
        HarnessCommissioner.EnsureCommissioned(machine, ct);
        RunFor(machine, cfg.WarmupMs, ct);
        _booted = true;
        RefreshOwnership();
    }

    public override void PlaySession(PuntersConfig cfg, Func<double> speed, Random rng, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(cfg);
        ArgumentNullException.ThrowIfNull(rng);
        if (_machine is not { } machine || _meters is not { } meters || !Drivable) return;
        if (CheapestCoin(machine.Profile) is not { } coin)
        {
            _refusal = "its coin loom takes no coin";
            return;
        }

        // The Math.Max calls keep the upper bound at or above the minimum, so Random.Next cannot
        // throw. With a minimum of 10 and a maximum of 5, the draw is Next(10, 11), which is
        // always 10.
        int coins = rng.Next(cfg.MinBankrollCoins, Math.Max(cfg.MinBankrollCoins, cfg.MaxBankrollCoins) + 1);
        int spins = rng.Next(cfg.MinPatienceSpins, Math.Max(cfg.MinPatienceSpins, cfg.MaxPatienceSpins) + 1);
        // Games are counted as the change in the meter reading, so games bought with credit the
        // machine already held count too.
        int gamesBefore = meters.GamesPlayed;
        long taken = 0;
        int tries = 0;
        while (tries++ < spins && !ct.IsCancellationRequested && !InterruptRequested && !Withdrawn)
        {
            // A coin counts as taken only when the machine accepts it. A rejected coin still uses
            // up one try of patience.
            if (taken < coins && machine.InsertCoin(coin)) taken++;
            machine.PressButton(CabinetButton.Start);
            RunFor(machine, SliceMs, ct);
            machine.ReleaseButton(CabinetButton.Start);
            RunFor(machine, GameMs, ct);
            PublishPlaying(meters.GamesPlayed - gamesBefore, taken);
            // The session ends early only when the bankroll is spent and the machine refuses
            // further coins.
            if (taken >= coins && machine.CoinLockout) break;
        }
        AddSession(meters.GamesPlayed - gamesBefore, taken);
        PublishIdle();
    }

    public override void CleanOutForHandover(PuntersConfig cfg, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(cfg);
        if (_machine is not { } machine) return;
        // Collect is pressed for one slice and released, then the machine runs up to the timeout
        // so the payout can finish.
        machine.PressButton(CabinetButton.Collect);
        RunFor(machine, SliceMs, ct);
        machine.ReleaseButton(CabinetButton.Collect);
        RunFor(machine, cfg.CleanOutTimeoutMs, ct);
    }

    public override void SaveForHandover()
    {
        // The image is saved only when a persistence exists that the cabinet does not own, and
        // only when encoding produced an image.
        if (_machine is { } machine && _persistence is { OwnedByCabinet: false } && CabinetBattery.Encode(machine) is { } image)
            _persistence.Save(image);
    }

    protected override void RebuildBoard()
    {
        try
        {
            var machine = new Machine(_spec.Rom, _spec.Profile, _spec.DipByte, _spec.RomPageB, _options);
            // A saved battery image, if there is one, is decoded into the new machine before it
            // replaces the old one.
            if (_persistence?.Load() is { } image) CabinetBattery.Decode(image, machine);
            _machine = machine;
            _meters = new CabinetMeters(machine);
            _refusal = null;
        }
        catch (ArgumentException ex)
        {
            _machine = null;
            _meters = null;
            _refusal = $"it could not be built: {ex.Message}";
        }
        _booted = false;
    }

    protected override bool OwnedByCabinet() => _persistence?.OwnedByCabinet ?? false;

    /// <summary>The loom's cheapest sterling coin.</summary>
    private static CoinDenomination? CheapestCoin(RomProfile profile)
        => Enum.GetValues<CoinDenomination>().Distinct().Where(c => profile.Coins.For(c) is not null)
            .OrderBy(CoinDenominations.Pence).Select(c => (CoinDenomination?)c).FirstOrDefault();

    /// <summary>
    /// Cancellation is checked only between slices, and the last slice can run past the target by
    /// up to one slice. At a 1,000,000 Hz clock, each slice is 1,000,000 × 20 / 1000 = 20,000
    /// cycles, and the meters are ticked after each slice.
    /// </summary>
    private void RunFor(Machine machine, long ms, CancellationToken ct)
    {
        long until = machine.ElapsedMs + ms;
        while (machine.ElapsedMs < until && !ct.IsCancellationRequested)
        {
            machine.Run(machine.CpuClockHz * SliceMs / 1000);
            _meters?.Tick(machine.ElapsedMs);
        }
    }
}
