using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Sys85.Binding;

/// <summary>The devices a System 85 board is fitted with, as its configuration describes them.</summary>
public static class Sys85Fitment
{
    /// <summary>Device times count in milliseconds of the board's clock.</summary>
    public static DeviceTiming Timing { get; } = new(2_000_000, 2_000);

    /// <summary>The coin lines and values of a game that names none.</summary>
    public static IReadOnlyList<(int Input, int Pence)> StandardCoins { get; } = [(0, 10), (1, 20), (2, 50), (3, 100)];

    /// <summary>Reel <paramref name="index"/>.</summary>
    public static DeviceSpec Reel(int index, int indexStart, int indexEnd)
        => BoardDevices.Reel($"reel{index + 1}", 96, indexStart, indexEnd, 0, DeviceConnection.Of("coilPort", ("coils", Sys85Connections.ReelCoils[index]), ("index", Sys85Connections.ReelOptos[index])));

    /// <summary>The payout slide on triac <paramref name="triac"/>, paying coins of <paramref name="pence"/>.</summary>
    public static DeviceSpec Slide(int triac, int pence)
        => BoardDevices.Hopper($"slide{triac}", pence, Timing, DeviceConnection.Of("slide", ("motor", Sys85Connections.Triacs[Math.Clamp(triac, 0, Sys85Connections.Triacs.Count - 1)])));

    /// <summary>The coin mech, one line a coin.</summary>
    public static DeviceSpec CoinMech(IEnumerable<(int Input, int Pence)> coins)
    {
        var list = coins.ToArray();
        return BoardDevices.CoinMech("coins", list.Select(c => (BoardDevices.Line(0, c.Input), c.Pence)), Timing,
            DeviceConnection.Of("parallelLines", [.. list.Select(c => ($"lines.{c.Pence}", Sys85Connections.CoinPoint(c.Input)))]));
    }

    /// <summary>The lamps.</summary>
    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 64, DeviceConnection.Of("displayRam", ("display", "i8279")));

    /// <summary>What a configuration fits: its reels, its payouts, its coin mech and its lamps.</summary>
    public static BoardFitment Default(Sys85Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, Sys85Connections.ReelCoils.Count); i++)
            devices.Add(Reel(i, configuration.ReelIndexStart, configuration.ReelIndexEnd));
        var slides = configuration.SlidePence ?? [];
        for (var i = 0; i < slides.Count; i++)
            devices.Add(Slide(i, slides[i]));
        devices.Add(CoinMech(StandardCoins));
        devices.Add(Lamps());
        return new BoardFitment(devices);
    }
}
