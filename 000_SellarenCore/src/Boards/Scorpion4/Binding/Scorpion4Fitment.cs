using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Scorpion4.Binding;

/// <summary>The devices a Scorpion 4 board is fitted with, as its configuration describes them.</summary>
public static class Scorpion4Fitment
{
    /// <summary>Device times count in milliseconds of the board's 16.67 MHz clock.</summary>
    public static DeviceTiming Timing { get; } = new(16_670_000, 16_670);

    /// <summary>The I/O port the coin lines are read on.</summary>
    public const int CoinPort = 12;

    public static DeviceSpec Reel(int index, int indexStart, int indexEnd, int position, int steps, bool inverted = false)
        => BoardDevices.Reel($"reel{index + 1}", steps, indexStart, indexEnd, position, DeviceConnection.Of("coilPort",
            ("coils", Scorpion4Connections.ReelCoils[Math.Clamp(index, 0, 5)]), ("index", Scorpion4Connections.ReelOptos[Math.Clamp(index, 0, 5)])), inverted: inverted);

    /// <summary>Parallel hopper <paramref name="hopper"/>, paying coins of <paramref name="pence"/>.</summary>
    public static DeviceSpec Hopper(int hopper, int pence)
        => BoardDevices.Hopper($"hopper{hopper + 1}", pence, Timing, DeviceConnection.Of("parallel", ("motor", $"io300.hopper{hopper + 1}"), ("opto", $"io241.bit{hopper}")));

    /// <summary>A ccTalk pay unit, paying coins of <paramref name="pence"/>; the second unit where <paramref name="second"/>.</summary>
    public static DeviceSpec PayUnit(int pence, bool second)
        => BoardDevices.Hopper(second ? "payUnit2" : "payUnit", pence, Timing, DeviceConnection.Of("ccTalk", ("bus", second ? "duart1.b:4" : "duart1.b:3")));

    /// <summary>The coin mech: each coin on its own line of port <see cref="CoinPort"/>.</summary>
    public static DeviceSpec CoinMech(IEnumerable<(int line, int pence)> coins)
    {
        var list = coins.Where(c => c.pence > 0).ToArray();
        return BoardDevices.CoinMech("coins", list.Select(c => (BoardDevices.Line(CoinPort, c.line), c.pence)), Timing,
            DeviceConnection.Of("parallelLines", [.. list.Select(c => ($"lines.{c.pence}", Scorpion4Connections.CoinPoint(c.line)))]));
    }

    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 256, DeviceConnection.Of("rows", ("rows", "io.000-1f0")));

    public static DeviceSpec Leds() => BoardDevices.Digits("leds", 16, DeviceConnection.Of("digitRows", ("data", "io.1000-11f0")));

    /// <summary>What a configuration fits: its reels, its hoppers or pay units, its coin mech, lamps and LEDs.</summary>
    public static BoardFitment Default(Scorpion4Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, Scorpion4Connections.ReelCoils.Count); i++)
        {
            var window = configuration.ReelIndexWindows is { } w && i < w.Count ? w[i] : (configuration.ReelIndexStart, configuration.ReelIndexEnd);
            devices.Add(Reel(i, window.Item1, window.Item2,
                configuration.ReelPositions is { } p && i < p.Count ? p[i] : 0,
                configuration.ReelSteps is { } s && i < s.Count ? s[i] : 96,
                (configuration.ReelOptoInvertMask & (1 << i)) != 0));
        }
        var pence = configuration.HopperPence is { Count: > 0 } h ? h : [100];
        var units = configuration.PayUnitTypes ?? [];
        for (var i = 0; i < pence.Count && i < 2; i++)
            devices.Add(i < units.Length && units[i] is not null ? PayUnit(pence[i], i == 1) : Hopper(i, pence[i]));
        devices.Add(CoinMech((configuration.CoinLinePence ?? []).Select((p, line) => (line, p))));
        devices.Add(Lamps());
        devices.Add(Leds());
        return new BoardFitment(devices);
    }
}
