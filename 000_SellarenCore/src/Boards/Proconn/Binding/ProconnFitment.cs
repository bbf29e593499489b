using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Proconn.Binding;

/// <summary>The devices a Proconn board is fitted with, as its configuration describes them.</summary>
public static class ProconnFitment
{
    /// <summary>Device times count in milliseconds of the board's clock.</summary>
    public static DeviceTiming Timing { get; } = new(4_000_000, 4_000);

    /// <summary>Reel <paramref name="index"/>, driven in half steps where <paramref name="halfSteps"/> is set.</summary>
    public static DeviceSpec Reel(int index, int steps, int halfSteps, int indexStart, int indexEnd)
        => BoardDevices.Reel($"reel{index + 1}", halfSteps > 0 ? halfSteps : steps, indexStart, indexEnd, 0, DeviceConnection.Of("coils",
            ("coils", ProconnConnections.ReelDrives[Math.Clamp(index, 0, 5)]), ("index", ProconnConnections.ReelOptos[Math.Clamp(index, 0, 5)])), halfStep: halfSteps > 0);

    public static DeviceSpec Hopper(int pence)
        => BoardDevices.Hopper("hopper", pence, Timing, DeviceConnection.Of("parallel", ("motor", ProconnConnections.Pio4PortA[0])));

    /// <summary>The coin mech, one code a coin, read on PIO 3 port B.</summary>
    public static DeviceSpec CoinMech(IReadOnlyList<(byte Code, int Pence)> coins)
        => BoardDevices.CoinMech("coins", coins.Select(c => (new PortBit(0, c.Code), c.Pence)), Timing,
            DeviceConnection.Of("parallelLines", [.. coins.Select(c => ($"lines.{c.Pence}", ProconnConnections.CoinPoint(c.Code)))]));

    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 128, DeviceConnection.Of("strobed", ("drives", "pio5")));

    public static DeviceSpec Leds() => BoardDevices.Digits("leds", 16, DeviceConnection.Of("muxedDigits", ("data", "pio4.pb")));

    /// <summary>What a configuration fits: its reels, its hopper, its coin mech, lamps and display.</summary>
    public static BoardFitment Default(ProconnConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, ProconnConnections.ReelDrives.Count); i++)
            devices.Add(Reel(i, configuration.ReelSteps is { } s && i < s.Count ? s[i] : 96, configuration.ReelHalfSteps,
                configuration.ReelIndexStart, configuration.ReelIndexEnd));
        devices.Add(Hopper(100));
        devices.Add(CoinMech(configuration.Coins ?? []));
        devices.Add(Lamps());
        devices.Add(Leds());
        return new BoardFitment(devices);
    }
}
