using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Mach2000.Binding;

/// <summary>The devices a Mach 2000 board is fitted with, as its configuration describes them.</summary>
public static class Mach2000Fitment
{
    /// <summary>Device times count in milliseconds of the board's clock.</summary>
    public static DeviceTiming Timing { get; } = new(4_000_000, 4_000);

    public static DeviceSpec Reel(int index, int steps)
        => BoardDevices.Reel($"reel{index + 1}", steps, 0, 0, 0, DeviceConnection.Of("reelController", ("unit", Mach2000Connections.ReelUnits[Math.Clamp(index, 0, 3)])));

    public static DeviceSpec Slide(int slide, int pence)
        => BoardDevices.Hopper($"slide{slide}", pence, Timing, DeviceConnection.Of("slide", ("motor", Mach2000Connections.Slides[Math.Clamp(slide, 0, 3)])));

    /// <summary>The coin mech, one line a coin, each coin signalled for <paramref name="pulseCycles"/> cycles.</summary>
    public static DeviceSpec CoinMech(IReadOnlyList<(byte Line, int Pence)> coins, long pulseCycles)
    {
        var spec = BoardDevices.CoinMech("coins", coins.Select(c => (BoardDevices.Mask(2, c.Line), c.Pence)), Timing,
            DeviceConnection.Of("parallelLines", [.. coins.Select(c => ($"lines.{c.Pence}", Mach2000Connections.CoinPoint(System.Numerics.BitOperations.TrailingZeroCount(c.Line))))]));
        var mech = (Sellaren.Core.Devices.CoinMechs.CoinMechSettings)spec.Settings;
        return spec with { Settings = mech with { PresenceUnits = Math.Max(1, pulseCycles / Timing.QuantumCycles) } };
    }

    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 64, DeviceConnection.Of("latched", ("drives", "drives")));

    /// <summary>What a configuration fits: its reels, its slides, its coin mech and its lamps.</summary>
    public static BoardFitment Default(Mach2000Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, Mach2000Connections.ReelUnits.Count); i++)
            devices.Add(Reel(i, configuration.ReelSteps is { } s && i < s.Count ? s[i] : 400));
        var slides = configuration.SlidePence ?? [];
        for (var i = 0; i < Math.Min(slides.Count, Mach2000Connections.Slides.Count); i++)
            devices.Add(Slide(i, slides[i]));
        devices.Add(CoinMech([.. configuration.Coins ?? []], Timing.ClockHz / 20));
        devices.Add(Lamps());
        return new BoardFitment(devices);
    }
}
