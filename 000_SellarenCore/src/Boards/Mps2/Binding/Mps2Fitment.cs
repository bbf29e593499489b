using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Mps2.Binding;

/// <summary>The devices an MPS2 board is fitted with, as its configuration describes them.</summary>
public static class Mps2Fitment
{
    /// <summary>Device times count in milliseconds of the board's clock.</summary>
    public static DeviceTiming Timing { get; } = new(3_000_000, 3_000);

    public static DeviceSpec Reel(int index, int steps, int position)
        => BoardDevices.Reel($"reel{index + 1}", steps, 0, 0, position, DeviceConnection.Of("reelController", ("unit", Mps2Connections.ReelUnits[Math.Clamp(index, 0, 7)])));

    public static DeviceSpec Hopper(int pence)
        => BoardDevices.Hopper("hopper", pence, Timing, DeviceConnection.Of("parallel", ("motor", "ic26.pa1"), ("opto", "in31")));

    /// <summary>The coin mech, one input a coin.</summary>
    public static DeviceSpec CoinMech(IEnumerable<(int Input, int Pence)> coins)
    {
        var list = coins.ToArray();
        return BoardDevices.CoinMech("coins", list.Select(c => (BoardDevices.Input(c.Input), c.Pence)), Timing,
            DeviceConnection.Of("parallelLines", [.. list.Select(c => ($"lines.{c.Pence}", Mps2Connections.InputPoint(c.Input)))]));
    }

    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 128, DeviceConnection.Of("strobed", ("low", "ic25.pa"), ("high", "ic25.pb")));

    public static DeviceSpec Leds() => BoardDevices.Digits("leds", 8, DeviceConnection.Of("muxedDigits", ("data", "ic26.pb")));

    /// <summary>What a configuration fits: its reels, its hopper where fitted, its coin mech, lamps and LEDs.</summary>
    public static BoardFitment Default(Mps2Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, Mps2Connections.ReelUnits.Count); i++)
            devices.Add(Reel(i, configuration.ReelSteps is { } s && i < s.Count ? s[i] : 200, 0));
        if (configuration.Hopper) devices.Add(Hopper(configuration.HopperPence));
        devices.Add(CoinMech(configuration.Coins ?? []));
        devices.Add(Lamps());
        devices.Add(Leds());
        return new BoardFitment(devices);
    }
}
