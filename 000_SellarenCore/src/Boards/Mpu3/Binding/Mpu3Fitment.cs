using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Mpu3.Binding;

/// <summary>The devices an MPU3 board is fitted with, as its configuration describes them.</summary>
public static class Mpu3Fitment
{
    /// <summary>Device times count in milliseconds of the board's 1 MHz clock.</summary>
    public static DeviceTiming Timing { get; } = new(1_000_000, 1_000);

    public static DeviceSpec Reel(int index)
        => BoardDevices.Reel($"reel{index + 1}", 96, 0, 2, 0, DeviceConnection.Of("linePair", ("coils", Mpu3Connections.ReelLines[Math.Clamp(index, 0, 3)]), ("index", Mpu3Connections.ReelOptos[Math.Clamp(index, 0, 3)])));

    public static DeviceSpec Slide(int triac, int pence)
        => BoardDevices.Hopper($"slide{triac}", pence, Timing, DeviceConnection.Of("slide", ("motor", Mpu3Connections.Triacs[Math.Clamp(triac, 0, 7)])));

    /// <summary>The coin mech, one input a coin.</summary>
    public static DeviceSpec CoinMech(IEnumerable<(int Input, int Pence)> coins)
    {
        var list = coins.ToArray();
        return BoardDevices.CoinMech("coins", list.Select(c => (BoardDevices.Input(c.Input), c.Pence)), Timing,
            DeviceConnection.Of("parallelLines", [.. list.Select(c => ($"lines.{c.Pence}", Mpu3Connections.InputPoint(c.Input)))]));
    }

    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 64, DeviceConnection.Of("strobed", ("drive", "ic4.pb")));

    public static DeviceSpec Leds() => BoardDevices.Digits("leds", 8, DeviceConnection.Of("muxedDigits", ("data", "ic4.pa")));

    /// <summary>What a configuration fits: its reels, its slides, its coin mech, lamps and LEDs.</summary>
    public static BoardFitment Default(Mpu3Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, Mpu3Connections.ReelLines.Count); i++)
            devices.Add(Reel(i));
        var slides = configuration.SlidePence ?? [];
        for (var i = 0; i < Math.Min(slides.Count, Mpu3Connections.Triacs.Count); i++)
            devices.Add(Slide(i, slides[i]));
        devices.Add(CoinMech(configuration.Coins ?? []));
        devices.Add(Lamps());
        if (configuration.AuxPort == Mpu3AuxPort.Lamps) devices.Add(Leds());
        return new BoardFitment(devices);
    }
}
