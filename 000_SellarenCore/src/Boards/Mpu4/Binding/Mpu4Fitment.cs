using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Mpu4.Binding;

/// <summary>The devices an MPU4 board is fitted with, as its configuration describes them.</summary>
public static class Mpu4Fitment
{
    /// <summary>Device times count in milliseconds of the board's 1 MHz clock.</summary>
    public static DeviceTiming Timing { get; } = new(1_000_000, 1_000);

    /// <summary>The port the AUX2 coin lines are read on.</summary>
    public const int Aux2Port = 2;

    public static DeviceSpec Reel(int index, int indexStart, int indexEnd)
        => BoardDevices.Reel($"reel{index + 1}", 96, indexStart, indexEnd, 0, DeviceConnection.Of("coilPort",
            ("coils", Mpu4Connections.ReelCoils[Math.Clamp(index, 0, 5)]), ("index", Mpu4Connections.ReelOptos[Math.Clamp(index, 0, 5)])));

    /// <summary>The hopper, driven on <paramref name="motor"/> and tested on <paramref name="test"/>.</summary>
    public static DeviceSpec Hopper(Mpu4HopperMotor motor, Mpu4HopperTestLine test, int pence = 100, int? opto = null)
    {
        var points = new List<(string, string)> { ("motor", motor switch { Mpu4HopperMotor.Meter5 => "meterLine5", Mpu4HopperMotor.Ic4Cb2 => "ic4.cb2", Mpu4HopperMotor.Meter7 => "meterLine7", _ => "triac1" }) };
        if (test != Mpu4HopperTestLine.None) points.Add(("test", test.ToString().ToLowerInvariant()));
        if (opto is { } input) points.Add(("opto", Mpu4Connections.SwitchPoint(input)));
        return BoardDevices.Hopper("hopper", pence, Timing, DeviceConnection.Of("parallel", [.. points]));
    }

    /// <summary>The coin mech: each coin setting its AUX2 pattern, or, on a parallel mech, its lines one by one.</summary>
    public static DeviceSpec CoinMech(IEnumerable<(int Pence, byte Aux2)> coins, bool parallel)
    {
        var list = coins.Where(c => c.Pence > 0 && c.Aux2 != 0).ToArray();
        return BoardDevices.CoinMech("coins", list.Select(c => (parallel ? BoardDevices.Mask(Aux2Port, c.Aux2) : new PortBit(Aux2Port, c.Aux2), c.Pence)), Timing,
            DeviceConnection.Of("parallelLines", [.. list.Select(c => ($"lines.{c.Pence}", Mpu4Connections.Aux2Point(c.Aux2)))]));
    }

    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 128, DeviceConnection.Of("strobed", ("low", "ic3.pa"), ("high", "ic3.pb")));

    public static DeviceSpec Leds() => BoardDevices.Digits("leds", 8, DeviceConnection.Of("muxedDigits", ("data", "ic4.pa")));

    /// <summary>What a configuration fits: its reels, its hopper where it has one, lamps and LEDs; the coin mech is the profile's, added by its catalogue.</summary>
    public static BoardFitment Default(Mpu4Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, Mpu4Connections.ReelCoils.Count); i++)
        {
            var window = configuration.ReelIndexWindows?.FirstOrDefault(w => w.Reel == i);
            devices.Add(Reel(i, window?.Enter ?? configuration.ReelIndexStart, window?.Leave ?? configuration.ReelIndexEnd));
        }
        if (configuration.HopperCoinPence is { } pence)
            devices.Add(Hopper(configuration.HopperMotor, configuration.HopperTestLine, pence, configuration.HopperOptoSwitch));
        devices.Add(Lamps());
        devices.Add(Leds());
        return new BoardFitment(devices);
    }
}
