using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.AceSys1.Binding;

/// <summary>The devices an ACE System 1 board is fitted with, as its configuration describes them.</summary>
public static class AceSys1Fitment
{
    /// <summary>Device times count in milliseconds of the board's clock.</summary>
    public static DeviceTiming Timing { get; } = new(2_500_000, 2_500);

    /// <summary>Reel <paramref name="index"/>, of <paramref name="steps"/> steps a turn.</summary>
    public static DeviceSpec Reel(int index, int steps)
        => BoardDevices.Reel($"reel{index + 1}", steps, 0, 0, 0, DeviceConnection.Of("stepDirection", ("unit", AceSys1Connections.ReelUnits[Math.Clamp(index, 0, 3)])));

    /// <summary>A lockout tube, paying coins of <paramref name="pence"/>.</summary>
    public static DeviceSpec Tube(int tube = 0, int pence = 10)
        => BoardDevices.Hopper($"tube{tube}", pence, Timing, DeviceConnection.Of("tube", ("motor", AceSys1Connections.Tubes[Math.Clamp(tube, 0, 2)])));

    /// <summary>The coin mech, one line a coin.</summary>
    public static DeviceSpec CoinMech(IEnumerable<(byte Line, int Pence)> coins)
    {
        var list = coins.ToArray();
        return BoardDevices.CoinMech("coins", list.Select(c => (BoardDevices.Mask(0, c.Line), c.Pence)), Timing,
            DeviceConnection.Of("parallelLines", [.. list.Select(c => ($"lines.{c.Pence}", AceSys1Connections.CoinPoint(System.Numerics.BitOperations.TrailingZeroCount(c.Line))))]));
    }

    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 64, DeviceConnection.Of("strobed", ("drives", "ic24b")));

    public static DeviceSpec Leds() => BoardDevices.Digits("leds", 8, DeviceConnection.Of("muxedDigits", ("data", "ic24a")));

    /// <summary>What a configuration fits: its reels, its tubes, its coin mech, lamps and LEDs.</summary>
    public static BoardFitment Default(AceSys1Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, AceSys1Connections.ReelUnits.Count); i++)
            devices.Add(Reel(i, configuration.ReelSteps is { } s && i < s.Count ? s[i] : 120));
        var tubes = configuration.TubePence ?? [];
        for (var i = 0; i < Math.Min(tubes.Count, AceSys1Connections.Tubes.Count); i++)
            devices.Add(Tube(i, tubes[i]));
        devices.Add(CoinMech(configuration.Coins ?? []));
        devices.Add(Lamps());
        devices.Add(Leds());
        return new BoardFitment(devices);
    }
}
