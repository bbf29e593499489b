using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Mpu5.Binding;

/// <summary>The devices an MPU5 board is fitted with, as its configuration describes them.</summary>
public static class Mpu5Fitment
{
    /// <summary>Device times count in milliseconds of the board's clock.</summary>
    public static DeviceTiming Timing { get; } = new(16_000_000, 16_000);

    /// <summary>The port the door-input codes are read on.</summary>
    public const int DoorPort = 10;

    /// <summary>The door-input code of each coin the stock mech takes.</summary>
    public static IReadOnlyList<(int Pence, byte Code)> CoinCodes { get; } = [(10, 0x01), (20, 0x02), (50, 0x03), (100, 0x04), (200, 0x05)];

    /// <summary>A hopper driven by <paramref name="motor"/> and counted by <paramref name="opto"/>.</summary>
    public static DeviceSpec Hopper(string id, string motor, string opto, int pence)
        => BoardDevices.Hopper(id, pence, Timing, DeviceConnection.Of("parallel", ("motor", motor), ("opto", opto)));

    /// <summary>The coin mech, each coin setting its code on the door inputs.</summary>
    public static DeviceSpec CoinMech(IReadOnlyList<(int Pence, byte Code)> coins)
        => BoardDevices.CoinMech("coins", coins.Select(c => (new PortBit(DoorPort, c.Code), c.Pence)), Timing,
            DeviceConnection.Of("parallelLines", [.. coins.Select(c => ($"lines.{c.Pence}", Mpu5Connections.DoorPoint(c.Code)))]));

    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 256, DeviceConnection.Of("strobed", ("asic", "asic.f1"), ("nodes", "barbus.mux5")));

    public static DeviceSpec Leds() => BoardDevices.Digits("leds", 16, DeviceConnection.Of("muxedDigits", ("data", "asic.f3")));

    /// <summary>What a configuration fits: a hopper of <paramref name="hopperPence"/>, a second of <paramref name="secondHopperPence"/> on a twin, the coin mech, lamps and LEDs.</summary>
    public static BoardFitment Default(Mpu5Configuration configuration, int hopperPence, int secondHopperPence)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        if (configuration.HopperType > 0 || hopperPence > 0)
            devices.Add(Hopper("hopper", "duart.op0", "asic.hopper1", hopperPence > 0 ? hopperPence : 100));
        if (configuration.HopperType >= 2 && secondHopperPence > 0)
            devices.Add(Hopper("hopper2", "duart.op2", "asic.hopper2", secondHopperPence));
        devices.Add(CoinMech(CoinCodes));
        devices.Add(Lamps());
        devices.Add(Leds());
        return new BoardFitment(devices);
    }
}
