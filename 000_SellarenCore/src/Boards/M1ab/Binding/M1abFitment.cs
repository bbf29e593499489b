using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.M1ab.Binding;

/// <summary>The devices an M1A/B board is fitted with, as its configuration describes them.</summary>
public static class M1abFitment
{
    /// <summary>Device times count in milliseconds of the board's clock.</summary>
    public static DeviceTiming Timing { get; } = new(2_000_000, 2_000);

    /// <summary>The coin lines and values of a game that names none.</summary>
    public static IReadOnlyList<(int Line, int Pence)> StandardCoins { get; } = [(0, 10), (1, 20), (2, 50), (3, 100)];

    /// <summary>Reel <paramref name="index"/>.</summary>
    public static DeviceSpec Reel(int index, int indexStart, int indexEnd)
        => BoardDevices.Reel($"reel{index + 1}", 96, indexStart, indexEnd, 0, DeviceConnection.Of("coilPort", ("coils", M1abConnections.ReelCoils[index]), ("index", M1abConnections.ReelOptos[index])));

    /// <summary>The payout slide on triac <paramref name="triac"/>, paying coins of <paramref name="pence"/>.</summary>
    public static DeviceSpec Slide(int triac, int pence)
        => BoardDevices.Hopper($"slide{triac}", pence, Timing, DeviceConnection.Of("slide", ("motor", M1abConnections.Triacs[Math.Clamp(triac, 0, M1abConnections.Triacs.Count - 1)])));

    /// <summary>The coin mech, one line a coin.</summary>
    public static DeviceSpec CoinMech(IEnumerable<(int Line, int Pence)> coins)
    {
        var list = coins.ToArray();
        return BoardDevices.CoinMech("coins", list.Select(c => (BoardDevices.Line(0, c.Line), c.Pence)), Timing,
            DeviceConnection.Of("parallelLines", [.. list.Select(c => ($"lines.{c.Pence}", M1abConnections.CoinPoint(c.Line)))]));
    }

    /// <summary>The lamps.</summary>
    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 64, DeviceConnection.Of("displayRam", ("display", "i8279x2")));

    /// <summary>What a configuration fits: its reels, its payouts, its coin mech and its lamps.</summary>
    public static BoardFitment Default(M1abConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, M1abConnections.ReelCoils.Count); i++)
            devices.Add(Reel(i, configuration.ReelIndexStart, configuration.ReelIndexEnd));
        var slides = configuration.SlidePence ?? [];
        for (var i = 0; i < slides.Count; i++)
            devices.Add(Slide(i, slides[i]));
        devices.Add(CoinMech(StandardCoins));
        devices.Add(Lamps());
        return new BoardFitment(devices);
    }
}
