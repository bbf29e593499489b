using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Scorpion2.Binding;

/// <summary>The devices a Scorpion 2 board is fitted with, as its configuration describes them.</summary>
public static class Scorpion2Fitment
{
    /// <summary>Device times count in milliseconds of the board's 2 MHz clock.</summary>
    public static DeviceTiming Timing { get; } = new(2_000_000, 2_000);

    /// <summary>What the coins of a game that names none are worth, one coin line each.</summary>
    public static IReadOnlyList<int> StandardCoinsPence { get; } = [10, 20, 50, 100];

    public static DeviceSpec Reel(int index, int indexStart, int indexEnd)
        => BoardDevices.Reel($"reel{index + 1}", 96, indexStart, indexEnd, 0, DeviceConnection.Of("coilPort",
            ("coils", Scorpion2Connections.ReelCoils[Math.Clamp(index, 0, 5)]), ("index", Scorpion2Connections.ReelOptos[Math.Clamp(index, 0, 5)])));

    /// <summary>Payout slide <paramref name="slide"/>, with its coin sensor where it has one.</summary>
    public static DeviceSpec Slide(int slide, int pence, int sensorInput)
        => BoardDevices.Hopper($"slide{slide}", pence, Timing, sensorInput >= 0
            ? DeviceConnection.Of("slide", ("motor", Scorpion2Connections.Slides[Math.Clamp(slide, 0, 7)]), ("opto", Scorpion2Connections.InputPoint(sensorInput)))
            : DeviceConnection.Of("slide", ("motor", Scorpion2Connections.Slides[Math.Clamp(slide, 0, 7)])));

    /// <summary>The coin mech: coin <c>n</c> on coin line <c>n</c>.</summary>
    public static DeviceSpec CoinMech(IReadOnlyList<int> coinsPence)
        => BoardDevices.CoinMech("coins", coinsPence.Select((pence, line) => (BoardDevices.Line(0, line), pence)), Timing,
            DeviceConnection.Of("parallelLines", [.. coinsPence.Select((pence, line) => ($"lines.{pence}", Scorpion2Connections.CoinPoint(line)))]));

    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 256, DeviceConnection.Of("latched", ("latches", "$2300-$231F")));

    /// <summary>What a configuration fits: its reels, its slides, its coin mech and its lamps.</summary>
    public static BoardFitment Default(Scorpion2Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, Scorpion2Connections.ReelCoils.Count); i++)
            devices.Add(Reel(i, configuration.ReelIndexStart, configuration.ReelIndexEnd));
        foreach (var slide in configuration.PayoutSlides ?? [])
            devices.Add(Slide(slide.Slide, slide.CoinPence, slide.SensorInput));
        devices.Add(CoinMech(configuration.CoinsPence is { Count: > 0 } c ? c : StandardCoinsPence));
        devices.Add(Lamps());
        return new BoardFitment(devices);
    }
}
