using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Sys5.Binding;

/// <summary>The devices a System 5 board is fitted with, as its configuration describes them.</summary>
public static class Sys5Fitment
{
    /// <summary>Device times count in milliseconds of the board's clock.</summary>
    public static DeviceTiming Timing { get; } = new(8_000_000, 8_000);

    /// <summary>The coin lines and values of a game that names none.</summary>
    public static IReadOnlyList<(int Bit, int Pence)> StandardCoins { get; } = [(0, 10), (1, 20), (2, 50), (3, 100)];

    /// <summary>What each payout tube pays a coin.</summary>
    public static IReadOnlyList<int> TubePence { get; } = [20, 100];

    public static DeviceSpec Reel(int index, int steps, int indexStart, int indexEnd, int position)
        => BoardDevices.Reel($"reel{index + 1}", steps, indexStart, indexEnd, position, DeviceConnection.Of("codePort",
            ("coils", Sys5Connections.ReelCoils[Math.Clamp(index, 0, 5)]), ("index", Sys5Connections.ReelOptos[Math.Clamp(index, 0, 5)])), halfStep: true);

    public static DeviceSpec Tube(int triac, int pence)
        => BoardDevices.Hopper($"tube{triac}", pence, Timing, DeviceConnection.Of("triac", ("motor", Sys5Connections.Triacs[Math.Clamp(triac, 0, 7)])));

    /// <summary>The coin mech, one line a coin.</summary>
    public static DeviceSpec CoinMech(IReadOnlyList<(int Bit, int Pence)> coins)
        => BoardDevices.CoinMech("coins", coins.Select(c => (BoardDevices.Line(0, c.Bit), c.Pence)), Timing,
            DeviceConnection.Of("parallelLines", [.. coins.Select(c => ($"lines.{c.Pence}", Sys5Connections.CoinPoint(c.Bit)))]));

    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 256, DeviceConnection.Of("multiplexed", ("mux", "mux")));

    /// <summary>What a configuration fits, with the stock payout tubes.</summary>
    public static BoardFitment Default(Sys5Configuration configuration) => Default(configuration, TubePence);

    /// <summary>What a configuration fits: its reels, its tubes at <paramref name="tubePence"/>, its coin mech and its lamps.</summary>
    public static BoardFitment Default(Sys5Configuration configuration, IReadOnlyList<int> tubePence)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(tubePence);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, Sys5Connections.ReelCoils.Count); i++)
        {
            var window = configuration.ReelIndexWindows is { } w && i < w.Count ? w[i] : (configuration.ReelIndexStart, configuration.ReelIndexEnd);
            devices.Add(Reel(i, configuration.ReelSteps is { } s && i < s.Count ? s[i] : 200, window.Item1, window.Item2, 0));
        }
        for (var i = 0; i < Math.Min(tubePence.Count, Sys5Connections.Triacs.Count); i++) devices.Add(Tube(i, tubePence[i]));
        devices.Add(CoinMech(StandardCoins));
        devices.Add(Lamps());
        return new BoardFitment(devices);
    }
}
