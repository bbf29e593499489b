using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Sru.Binding;

/// <summary>The devices an SRU board is fitted with, as its configuration describes them.</summary>
public static class SruFitment
{
    /// <summary>Device times count in milliseconds of the board's clock.</summary>
    public static DeviceTiming Timing { get; } = new(3_000_000, 3_000);

    public static DeviceSpec Reel(int index, int position)
        => BoardDevices.Reel($"reel{index + 1}", 96, 0, 2, position, DeviceConnection.Of("coilPort", ("coils", SruConnections.ReelCoils[Math.Clamp(index, 0, 2)]), ("index", SruConnections.ReelOptos[Math.Clamp(index, 0, 2)])));

    /// <summary>The coin mech, one input a coin.</summary>
    public static DeviceSpec CoinMech(IEnumerable<(int Input, int Pence)> coins)
    {
        var list = coins.ToArray();
        return BoardDevices.CoinMech("coins", list.Select(c => (BoardDevices.Input(c.Input), c.Pence)), Timing,
            DeviceConnection.Of("parallelLines", [.. list.Select(c => ($"lines.{c.Pence}", SruConnections.InputPoint(c.Input)))]));
    }

    /// <summary>The lamps, with the extra bank where the game drives it.</summary>
    public static DeviceSpec Lamps(bool extra) => BoardDevices.Lamps("lamps", extra ? 64 : 32, extra
        ? DeviceConnection.Of("latched", ("outputs", "cru.10-37"), ("extension", "cru.40-4f")) : DeviceConnection.Of("latched", ("outputs", "cru.10-37")));

    public static DeviceSpec Display() => BoardDevices.Digits("display", 6, DeviceConnection.Of("bcdDigits", ("data", "cru.display")));

    /// <summary>What a configuration fits: its reels, its coin mech, lamps and display.</summary>
    public static BoardFitment Default(SruConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, SruConnections.ReelCoils.Count); i++)
            devices.Add(Reel(i, 0));
        devices.Add(CoinMech(configuration.Coins ?? []));
        devices.Add(Lamps(configuration.Outputs?.ExtraLamps ?? false));
        if ((configuration.Outputs?.Display ?? -1) >= 0) devices.Add(Display());
        return new BoardFitment(devices);
    }
}
