using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Impact.Binding;

/// <summary>The devices an Impact board is fitted with, as its configuration describes them.</summary>
public static class ImpactFitment
{
    /// <summary>Device times count in milliseconds of the board's clock.</summary>
    public static DeviceTiming Timing { get; } = new(4_000_000, 4_000);

    /// <summary>The coin lines and values of a game that names none.</summary>
    public static IReadOnlyList<(int Bit, int Pence)> StandardCoins { get; } = [(0, 10), (1, 20), (2, 50), (3, 100)];

    /// <summary>What each hopper pays a coin.</summary>
    public static IReadOnlyList<int> HopperPence { get; } = [100, 20];

    public static DeviceSpec Reel(int index, int steps, int indexStart, int indexEnd, int position)
        => BoardDevices.Reel($"reel{index + 1}", steps, indexStart, indexEnd, position, DeviceConnection.Of("coilPort",
            ("coils", ImpactConnections.ReelCoils[Math.Clamp(index, 0, 5)]), ("index", ImpactConnections.ReelOptos[Math.Clamp(index, 0, 5)])));

    public static DeviceSpec Hopper(int hopper, int pence)
        => BoardDevices.Hopper($"hopper{hopper + 1}", pence, Timing, DeviceConnection.Of("ppiHopper",
            ("motor", ImpactConnections.HopperMotors[Math.Clamp(hopper, 0, 1)]), ("opto", ImpactConnections.HopperOptos[Math.Clamp(hopper, 0, 1)])));

    /// <summary>The coin mech, one line a coin.</summary>
    public static DeviceSpec CoinMech(IReadOnlyList<(int Bit, int Pence)> coins)
        => BoardDevices.CoinMech("coins", coins.Select(c => (BoardDevices.Line(0, c.Bit), c.Pence)), Timing,
            DeviceConnection.Of("parallelLines", [.. coins.Select(c => ($"lines.{c.Pence}", ImpactConnections.CoinPoint(c.Bit)))]));

    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 128, DeviceConnection.Of("multiplexed", ("strobes", "strobes")));

    /// <summary>What a configuration fits: its reels, its hoppers, its coin mech and its lamps.</summary>
    public static BoardFitment Default(ImpactConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, ImpactConnections.ReelCoils.Count); i++)
        {
            var window = configuration.ReelIndexWindows is { } w && i < w.Count ? w[i] : (configuration.ReelIndexStart, configuration.ReelIndexEnd);
            devices.Add(Reel(i, configuration.ReelSteps is { } s && i < s.Count ? s[i] : 96, window.Item1, window.Item2, 0));
        }
        for (var i = 0; i < HopperPence.Count; i++) devices.Add(Hopper(i, HopperPence[i]));
        devices.Add(CoinMech(StandardCoins));
        devices.Add(Lamps());
        return new BoardFitment(devices);
    }
}
