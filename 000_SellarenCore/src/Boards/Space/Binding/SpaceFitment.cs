using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Space.Binding;

/// <summary>The devices a Space board is fitted with, as its configuration describes them.</summary>
public static class SpaceFitment
{
    /// <summary>Device times count in milliseconds of the board's clock.</summary>
    public static DeviceTiming Timing { get; } = new(4_000_000, 4_000);

    public static DeviceSpec Reel(int index, int steps)
        => BoardDevices.Reel($"reel{index + 1}", steps, 0, 0, 0, DeviceConnection.Of("reelController", ("unit", SpaceConnections.ReelUnits[Math.Clamp(index, 0, 3)])));

    public static DeviceSpec Tube(int tube, int pence)
        => BoardDevices.Hopper($"tube{tube}", pence, Timing, DeviceConnection.Of("tube", ("motor", SpaceConnections.Tubes[Math.Clamp(tube, 0, 3)])));

    /// <summary>The coin mech, one line a coin, on port 4.</summary>
    public static DeviceSpec CoinMech(IEnumerable<(byte Line, int Pence)> coins)
    {
        var list = coins.ToArray();
        return BoardDevices.CoinMech("coins", list.Select(c => (BoardDevices.Mask(4, c.Line), c.Pence)), Timing,
            DeviceConnection.Of("parallelLines", [.. list.Select(c => ($"lines.{c.Pence}", SpaceConnections.CoinPoint(System.Numerics.BitOperations.TrailingZeroCount(c.Line))))]));
    }

    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 64, DeviceConnection.Of("latched", ("drives", "drives")));

    public static DeviceSpec Leds() => BoardDevices.Digits("leds", 8, DeviceConnection.Of("ramDigits", ("data", "ram1fc0")));

    /// <summary>What a configuration fits: its reels, its tubes, its coin mech, lamps and LEDs.</summary>
    public static BoardFitment Default(SpaceConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, SpaceConnections.ReelUnits.Count); i++)
            devices.Add(Reel(i, configuration.ReelSteps is { } s && i < s.Count ? s[i] : 96));
        var tubes = configuration.TubePence ?? [];
        for (var i = 0; i < Math.Min(tubes.Count, SpaceConnections.Tubes.Count); i++)
            devices.Add(Tube(i, tubes[i]));
        devices.Add(CoinMech(configuration.Coins ?? []));
        devices.Add(Lamps());
        devices.Add(Leds());
        return new BoardFitment(devices);
    }
}
