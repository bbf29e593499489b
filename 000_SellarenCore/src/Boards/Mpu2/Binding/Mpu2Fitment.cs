using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Mpu2.Binding;

/// <summary>The devices an MPU2 board is fitted with, as its configuration describes them.</summary>
public static class Mpu2Fitment
{
    /// <summary>Device times count in milliseconds of the board's 1 MHz clock.</summary>
    public static DeviceTiming Timing { get; } = new(1_000_000, 1_000);

    /// <summary>Reel <paramref name="index"/>, with its opto window where the game names one.</summary>
    public static DeviceSpec Reel(int index, (int Start, int End)? window, int steps, int position)
        => BoardDevices.Reel($"reel{index + 1}", steps, window?.Start ?? 0, window?.End ?? 0, position,
            DeviceConnection.Of("fourLine", ("coils", Mpu2Connections.ReelLines[index]), ("index", Mpu2Connections.ReelOptos[index])));

    /// <summary>The payout slide on triac <paramref name="triac"/>, paying coins of <paramref name="pence"/>.</summary>
    public static DeviceSpec Slide(int triac, int pence)
        => BoardDevices.Hopper($"slide{triac}", pence, Timing, DeviceConnection.Of("slide", ("motor", Mpu2Connections.TriacPoint(triac))));

    /// <summary>The coin mech, one line a coin.</summary>
    public static DeviceSpec CoinMech(IEnumerable<(int Line, int Pence)> coins)
    {
        var list = coins.Where(c => c.Line is >= 0 and < 4).ToArray();
        return BoardDevices.CoinMech("coins", list.Select(c => (BoardDevices.Line(0, c.Line), c.Pence)), Timing,
            DeviceConnection.Of("coinLines", [.. list.Select(c => ($"lines.{c.Pence}", Mpu2Connections.CoinLinePoints[c.Line]))]));
    }

    /// <summary>The lamps, through the lamp relay.</summary>
    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 64, DeviceConnection.Of("relaySwitched", ("drive", "lamps")));

    /// <summary>What a configuration fits: its reels, its slides, its coin mech and its lamps.</summary>
    public static BoardFitment Default(Mpu2Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var reels = Math.Clamp(configuration.Reels, 0, Mpu2Connections.ReelLines.Count);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < reels; i++)
            devices.Add(Reel(i,
                configuration.ReelOptoWindows is { } windows && i < windows.Count ? windows[i] : null,
                configuration.ReelSteps is { } steps && i < steps.Count ? steps[i] : 96,
                configuration.ReelPositions is { } positions && i < positions.Count ? positions[i] : 0));
        var slides = configuration.SlidePence ?? [];
        for (var i = 0; i < slides.Count; i++)
            devices.Add(Slide(3 + i, slides[i]));
        devices.Add(CoinMech(configuration.Coins ?? []));
        devices.Add(Lamps());
        return new BoardFitment(devices);
    }
}
