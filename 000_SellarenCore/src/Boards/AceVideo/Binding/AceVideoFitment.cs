using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.AceVideo.Binding;

/// <summary>The devices an ACE video board is fitted with, as its configuration describes them.</summary>
public static class AceVideoFitment
{
    /// <summary>Device times count in milliseconds of the board's clock.</summary>
    public static DeviceTiming Timing { get; } = new(4_000_000, 4_000);

    /// <summary>What each tube pays a coin, for a game that names none.</summary>
    public static IReadOnlyList<int> DefaultTubePence { get; } = [10, 20, 100];

    /// <summary>Payout tube <paramref name="tube"/>, paying coins of <paramref name="pence"/>.</summary>
    public static DeviceSpec Tube(int tube, int pence)
        => BoardDevices.Hopper($"tube{tube}", pence, Timing, DeviceConnection.Of("tube", ("motor", AceVideoConnections.Tubes[Math.Clamp(tube, 0, 2)])));

    /// <summary>The coin mech, one line a coin; a value on several lines is wired by its first.</summary>
    public static DeviceSpec CoinMech(IEnumerable<(byte Line, int Pence)> coins)
    {
        var list = coins.ToArray();
        return BoardDevices.CoinMech("coins", list.Select(c => (BoardDevices.Mask(2, c.Line), c.Pence)), Timing,
            DeviceConnection.Of("parallelLines", [.. list.DistinctBy(c => c.Pence).Select(c => ($"lines.{c.Pence}", AceVideoConnections.CoinPoint(System.Numerics.BitOperations.TrailingZeroCount(c.Line))))]));
    }

    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 32, DeviceConnection.Of("latched", ("drives", "a000")));

    /// <summary>What a configuration fits: its tubes, its coin mech and its lamps.</summary>
    public static BoardFitment Default(AceVideoConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        var tubes = configuration.TubePence is { Count: > 0 } t ? t : DefaultTubePence;
        for (var i = 0; i < Math.Min(tubes.Count, AceVideoConnections.Tubes.Count); i++)
            devices.Add(Tube(i, tubes[i]));
        devices.Add(CoinMech(configuration.Coins ?? []));
        devices.Add(Lamps());
        return new BoardFitment(devices);
    }
}
