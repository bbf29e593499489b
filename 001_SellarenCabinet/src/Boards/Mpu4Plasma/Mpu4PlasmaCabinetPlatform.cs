using System.Collections.Frozen;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mpu4Plasma;
using Sellaren.Layout.Bundles;

namespace Sellaren.Cabinet.Boards.Mpu4Plasma;

/// <summary>
/// Cabinet platform for the plasma board. It offers only the autoplay view and has no settings
/// page.
/// </summary>
public sealed class Mpu4PlasmaCabinetPlatform : ICabinetPlatform
{
    private static readonly FrozenSet<string> AllViews = new[] { "autoplay" }.ToFrozenSet(StringComparer.Ordinal);

    public string Board => "mpu4plasma";

    public IReadOnlySet<string> Views => AllViews;

    public string? SettingsPage => null;

    public IBoardReadouts Readouts { get; } = new Mpu4.Mpu4Readouts();

    public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
    {
        Sellaren.Layout.Boards.Mpu4Plasma.Mpu4PlasmaBoardSet plasma = (Sellaren.Layout.Boards.Mpu4Plasma.Mpu4PlasmaBoardSet)set;
        string? problem = null;
        // The board's NVRAM is 2 KiB; bytes of any other length are not its battery, so they
        // are dropped and the reason reported.
        if (battery is not null && battery.Length != 2048)
        {
            problem = $"The saved battery is {battery.Length} bytes, not the board's {2048}; " +
                      $"{(plasma.Battery is null ? "starting cold." : "starting from the set's own.")}";
            battery = null;
        }
        Mpu4PlasmaBoard board = plasma.CreateMpu4PlasmaBoard(true, battery, false, sampleRate);
        // Restored is true whenever the set carries its own image, even after a wrong-sized save
        // was dropped.
        return new CabinetBoot(board, Restored: battery is not null || plasma.Battery is not null, problem);
    }

    /// <summary>
    /// The casts throw if the set or board belongs to another platform.
    /// </summary>
    public CabinetWiring Wire(IBoardSet set, IBoard board) =>
        CabinetMoney.Apply(WireBoard((Sellaren.Layout.Boards.Mpu4Plasma.Mpu4PlasmaBoardSet)set, (Mpu4PlasmaBoard)board), this, set, board);

    /// <summary>The wiring for a board, separated out for testing.</summary>
    public static CabinetWiring WireBoard(Sellaren.Layout.Boards.Mpu4Plasma.Mpu4PlasmaBoardSet set, Mpu4PlasmaBoard board)
    {
        ArgumentNullException.ThrowIfNull(set, nameof(set));
        ArgumentNullException.ThrowIfNull(board, nameof(board));
        // This is made before the MPU4 wiring so the TargetPercent lambda below can read it. It
        // replaces the MPU4 battery, which is passed as null.
        Mpu4PlasmaBattery cabinetBattery = new(board, set.MeterReadings) { SetImage = set.Battery };
        // The plasma board runs on the MPU4's wiring, over its main board.
        return Sellaren.Cabinet.Boards.Mpu4.Mpu4CabinetPlatform.WireBoard(
                set.Name, set.Profile.Mpu4, board.Main, set.MeterReadings, setRam: null) with
        {
            PowerOnPresses = Array.Empty<TimedPress>(),
            // Re-read on every call, never captured at wiring.
            TargetPercent = () => cabinetBattery.TargetPercent,
            BoardState = board.CurrentFrame,
            Battery = cabinetBattery,
        };
    }
}
