using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Pluto5.Binding;

/// <summary>The devices a Pluto 5 board is fitted with, as its configuration describes them.</summary>
public static class Pluto5Fitment
{
    /// <summary>Device times count in milliseconds of the board's clock.</summary>
    public static DeviceTiming Timing { get; } = new(16_000_000, 16_000);

    /// <summary>The coin lines and values of the stock coin mech.</summary>
    public static IReadOnlyList<(int Line, int Pence)> StandardCoins { get; } = [(0, 10), (1, 20), (2, 50), (3, 100), (4, 200)];

    /// <summary>Reel <paramref name="programIndex"/>, whose opto sees <paramref name="count"/> steps from <paramref name="strip"/>.</summary>
    public static DeviceSpec Reel(int programIndex, int strip, int count, bool inverted, int position = 0)
        => BoardDevices.Reel($"reel{programIndex + 1}", 96, strip, strip + Math.Max(1, count) - 1, position, DeviceConnection.Of("coilPort",
            ("coils", Pluto5Connections.ReelCoils[Math.Clamp(programIndex, 0, 5)]), ("index", Pluto5Connections.ReelOptos[Math.Clamp(programIndex, 0, 5)])), inverted: inverted);

    public static DeviceSpec Hopper(int coinPence)
        => BoardDevices.Hopper("hopper", coinPence, Timing, DeviceConnection.Of("parallel", ("motor", "out4a.5"), ("opto", "in44.4")));

    /// <summary>The stock coin mech, on the coin column's lines.</summary>
    public static DeviceSpec CoinMech()
        => BoardDevices.CoinMech("coins", StandardCoins.Select(c => (BoardDevices.Line(3, c.Line), c.Pence)), Timing,
            DeviceConnection.Of("coinValidator", ("lines", "a1-a5")));

    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 256, DeviceConnection.Of("multiplexed", ("matrix", "fpga.80")));

    public static DeviceSpec Leds() => BoardDevices.Digits("leds", 16, DeviceConnection.Of("muxedDigits", ("data", "fpga.82")));

    /// <summary>What a configuration fits: its reels, a hopper of <paramref name="hopperCoinPence"/>, the coin mech, lamps and LEDs.</summary>
    public static BoardFitment Default(Pluto5Configuration configuration, int hopperCoinPence)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, Pluto5Connections.ReelCoils.Count); i++)
        {
            var window = configuration.ReelIndexWindows is { } w && i < w.Count ? w[i] : (Start: 6, End: 13);
            devices.Add(Reel(i, window.Start, window.End - window.Start + 1, (configuration.ReelOptoInvertMask & (1 << i)) != 0,
                configuration.ReelPositions is { } p && i < p.Count ? p[i] : 0));
        }
        devices.Add(Hopper(hopperCoinPence));
        devices.Add(CoinMech());
        devices.Add(Lamps());
        devices.Add(Leds());
        return new BoardFitment(devices);
    }
}
