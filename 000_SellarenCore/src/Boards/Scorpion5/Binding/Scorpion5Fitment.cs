using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Scorpion5.Binding;

/// <summary>The devices a Scorpion 5 board is fitted with, as its configuration describes them; its money devices are on the ccTalk bus.</summary>
public static class Scorpion5Fitment
{
    /// <summary>Device times count in milliseconds of the board's clock.</summary>
    public static DeviceTiming Timing { get; } = new(40_000_000, 40_000);

    /// <summary>Reel <paramref name="index"/>, whose opto sees the steps from <paramref name="indexStart"/> to <paramref name="indexEnd"/>, of <paramref name="steps"/> teeth a turn.</summary>
    public static DeviceSpec Reel(int index, int indexStart, int indexEnd, int position, double steps, bool inverted = false)
        => BoardDevices.Reel($"reel{index + 1}", (int)Math.Round(steps), indexStart, indexEnd, position, DeviceConnection.Of("coilPort",
            ("coils", Scorpion5Connections.ReelCoils[Math.Clamp(index, 0, 3)]), ("index", Scorpion5Connections.ReelOptos[Math.Clamp(index, 0, 3)])), inverted: inverted);

    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 256, DeviceConnection.Of("latched", ("rows", "$20000-$201F0")));

    public static DeviceSpec Leds() => BoardDevices.Digits("leds", 32, DeviceConnection.Of("ledRows", ("rows", "$10000-$101F0")));

    /// <summary>What a configuration fits: its reels, lamps and LEDs.</summary>
    public static BoardFitment Default(Scorpion5Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, Scorpion5Connections.ReelCoils.Count); i++)
        {
            var window = configuration.ReelIndexWindows is { } w && i < w.Count ? w[i] : (Start: 6, End: 8);
            devices.Add(Reel(i, window.Start, window.End, configuration.ReelPositions is { } p && i < p.Count ? p[i] : 0,
                configuration.ReelSteps is { } s && i < s.Count ? s[i] : 96, (configuration.ReelOptoInvertMask & (1 << i)) != 0));
        }
        devices.Add(Lamps());
        devices.Add(Leds());
        return new BoardFitment(devices);
    }
}
