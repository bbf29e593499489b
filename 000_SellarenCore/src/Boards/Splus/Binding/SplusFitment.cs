using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Splus.Binding;

/// <summary>The devices an S+ board is fitted with, as its configuration describes them.</summary>
public static class SplusFitment
{
    /// <summary>Device times count in milliseconds of the board's clock.</summary>
    public static DeviceTiming Timing { get; } = new(10_000_000, 10_000);

    public static DeviceSpec Reel(int index, int steps, int position)
        => BoardDevices.Reel($"reel{index + 1}", steps, 0, 0, position, DeviceConnection.Of("stepLine", ("step", SplusConnections.ReelLines[Math.Clamp(index, 0, 4)])));

    public static DeviceSpec Hopper(int hopper, int pence = 100)
        => BoardDevices.Hopper($"hopper{hopper + 1}", pence, Timing, DeviceConnection.Of("chainHopper", ("motor", "chain13and28"), ("opto", "in1b4")));

    /// <summary>The coin acceptor, taking coins of <paramref name="coinPence"/>.</summary>
    public static DeviceSpec CoinMech(int coinPence)
        => BoardDevices.CoinMech("coins", [(new PortBit(0, 0x01), coinPence)], Timing, DeviceConnection.Of("coinOptics", ($"lines.{coinPence}", "coin")));

    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 64, DeviceConnection.Of("chainLamps", ("drives", "chain")));

    public static DeviceSpec Digits(int bank)
        => BoardDevices.Digits($"digits{bank}", 8, DeviceConnection.Of("digitStrobe", ("strobe", SplusConnections.DigitBanks[Math.Clamp(bank, 0, 3)])));

    /// <summary>What a configuration fits: its reels, its hopper, its coin acceptor, lamps and digits.</summary>
    public static BoardFitment Default(SplusConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, SplusConnections.ReelLines.Count); i++)
            devices.Add(Reel(i, configuration.ReelSteps is { } s && i < s.Count ? s[i] : 400,
                configuration.ReelPositions is { } p && i < p.Count ? p[i] : 0));
        devices.Add(Hopper(0, Math.Max(1, configuration.CoinPence)));
        devices.Add(CoinMech(Math.Max(1, configuration.CoinPence)));
        devices.Add(Lamps());
        devices.Add(Digits(0));
        return new BoardFitment(devices);
    }
}
