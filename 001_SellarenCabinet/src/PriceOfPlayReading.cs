using Sellaren.Core.Boards;
using Sellaren.Layout.Bundles;

namespace Sellaren.Cabinet;

/// <summary>A reading of the price of play: the stake's label and, where known, the payout percentage.</summary>
public sealed record PriceOfPlayReading(string StakeLabel, int? Percent);

/// <summary>
/// A platform built around one reel board and a battery that is nothing but its NVRAM. The board, its
/// image and its reset are all it takes to build.
/// </summary>
public abstract class
    RamBatteryCabinetPlatform<TSet, TBoard> : ICabinetPlatform
    where TSet : class, IBoardSet
    where TBoard : class, IBoard
{
    public abstract string Board { get; }

    // The autoplay view only. Overriding Views is how a platform offers others.
    public virtual IReadOnlySet<string> Views => AutoplayView;

    /// <summary>
    /// Ordinal comparison makes view names match case-sensitively.
    /// </summary>
    private static readonly System.Collections.Frozen.FrozenSet<string> AutoplayView =
        System.Collections.Frozen.FrozenSet.ToFrozenSet(new[]
        {
            "autoplay",
        }, StringComparer.Ordinal);

    public string? SettingsPage => null;

    protected abstract int RamSize { get; }

    /// <summary>The board on its saved image, or on an empty one where there is no image to carry.</summary>
    protected abstract TBoard CreateBoard(TSet set, byte[]? battery, int sampleRate);

    /// <summary>What one of this platform's boards snapshots and what keeps its meters.</summary>
    protected abstract CabinetWiring Wire(TSet set, TBoard board);

    /// <summary>The set's own RAM image, if it carries one.</summary>
    protected virtual byte[]? SetRam(TSet set) => null;

    public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
    {
        // The cast throws if the set belongs to another platform's type.
        var tight = (TSet)set;
        // Only whether the set carries RAM is used here. CreateBoard is not handed that image.
        var setRam = SetRam(tight) is not null;
        string? why = null;

        // A saved battery of the wrong size is dropped rather than loaded.
        if (battery is not null && !FitsBattery(battery.Length))
        {
            // The reason is returned with the boot, so the dropped battery is reported rather than
            // silently ignored.
            why = $"The saved battery is {battery.Length} bytes, not the board's {RamSize}; " +
                  (setRam ? "starting from the set's own." : "starting cold.");
            battery = null;
        }

        // The second value is true when a saved battery survived the size check or the set has RAM
        // of its own.
        return new CabinetBoot(CreateBoard(tight, battery, sampleRate), battery is not null || setRam, why);
    }

    /// <summary>
    /// Both casts throw when handed another platform's set or board.
    /// </summary>
    public CabinetWiring Wire(IBoardSet set, IBoard board) =>
        CabinetMoney.Apply(Wire((TSet)set, (TBoard)board), this, set, board);

    /// <summary>The base of the machine's money RAM; 0 unless a platform overrides it.</summary>
    public virtual long MoneyRamBase => 0;

    /// <summary>Whether a battery of this length belongs to this board.</summary>
    protected virtual bool FitsBattery(int length) => length == RamSize;
}
