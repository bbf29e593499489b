using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.PclMaxi.Binding;

/// <summary>The devices a PCL Maxi board is fitted with, as its configuration describes them.</summary>
public static class PclMaxiFitment
{
    /// <summary>Device times count in milliseconds of the board's clock.</summary>
    public static DeviceTiming Timing { get; } = new(1_000_000, 1_000);

    public static DeviceSpec Reel(int index, int position)
        => BoardDevices.Reel($"reel{index + 1}", 96, 0, 2, position, DeviceConnection.Of("coilPort", ("coils", PclMaxiConnections.ReelPorts[Math.Clamp(index, 0, 3)])));

    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 64, DeviceConnection.Of("lampRows", ("drives", "rows")));

    public static DeviceSpec Digits() => BoardDevices.Digits("digits", 8, DeviceConnection.Of("bcdDigits", ("latches", "units1C18tens1C20")));

    /// <summary>What a configuration fits: its reels, lamps and digits.</summary>
    public static BoardFitment Default(PclMaxiConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, PclMaxiConnections.ReelPorts.Count); i++)
            devices.Add(Reel(i, configuration.ReelPositions is { } p && i < p.Count ? p[i] : 0));
        devices.Add(Lamps());
        devices.Add(Digits());
        return new BoardFitment(devices);
    }
}
