using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Astra.Binding;

/// <summary>The devices an Astra board is fitted with, as its configuration describes them.</summary>
public static class AstraFitment
{
    /// <summary>Device times count in milliseconds of the board's 16.78 MHz clock.</summary>
    public static DeviceTiming Timing { get; } = new(16_777_216, 16_777);

    /// <summary>Hoppers count in tenths of a millisecond, their beams being short.</summary>
    public static DeviceTiming HopperTiming { get; } = new(16_777_216, 1_678);

    /// <summary>The coins of the stock mech, each on its own line of the five.</summary>
    public static IReadOnlyList<(int Pence, byte Lines)> StandardCoins { get; } = [(10, 0x01), (20, 0x02), (50, 0x04), (100, 0x08), (200, 0x10)];

    /// <summary>What each code of a coded mech is worth; code <c>n</c> sets lines <c>n</c> in binary, code 0 carrying no coin.</summary>
    public static IReadOnlyList<int> CodedCoinPence { get; } = [0, 5, 10, 20, 50, 100, 200];

    /// <summary>The coins of a coded mech, each code's lines set in binary.</summary>
    public static IReadOnlyList<(int Pence, byte Lines)> CodedCoins { get; } =
        [.. CodedCoinPence.Select((pence, code) => (pence, CodedCoinMask(code))).Where(c => c.pence > 0)];

    /// <summary>The lines code <paramref name="code"/> sets: the code itself, in binary over the five lines.</summary>
    public static byte CodedCoinMask(int code) => (byte)(code & 0x1F);

    public static DeviceSpec Reel(int index, int indexStart, int indexEnd, int position, int steps)
        => BoardDevices.Reel($"reel{index + 1}", steps, indexStart, indexEnd, position, DeviceConnection.Of("coilPort",
            ("coils", AstraConnections.ReelCoils[Math.Clamp(index, 0, 5)]), ("index", AstraConnections.ReelOptos[Math.Clamp(index, 0, 5)])));

    /// <summary>A hopper driven by <paramref name="motor"/> and counted by <paramref name="opto"/>.</summary>
    public static DeviceSpec Hopper(string id, string motor, string opto, int pence)
        => BoardDevices.Hopper(id, pence, HopperTiming, DeviceConnection.Of("parallel", ("motor", motor), ("opto", opto)));

    /// <summary>The muxed coin mech, each coin setting its lines for <paramref name="pulseMs"/> milliseconds.</summary>
    public static DeviceSpec CoinMech(IReadOnlyList<(int Pence, byte Lines)> coins, int pulseMs)
    {
        var spec = BoardDevices.CoinMech("coins", coins.Select(c => (new PortBit(2, c.Lines), c.Pence)), Timing,
            DeviceConnection.Of("parallelLines", [.. coins.Select(c => ($"lines.{c.Pence}", AstraConnections.CoinPoint(c.Lines)))]));
        var mech = (Sellaren.Core.Devices.CoinMechs.CoinMechSettings)spec.Settings;
        return spec with { Settings = mech with { PresenceUnits = Math.Max(1, Timing.Units(pulseMs)) } };
    }

    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 256, DeviceConnection.Of("fpga", ("fpga", "fpga.lamps")));

    public static DeviceSpec Digits() => BoardDevices.Digits("digits", 16, DeviceConnection.Of("muxedDigits", ("data", "fpga.digits")));

    /// <summary>
    /// What a configuration fits: its reels, hoppers paying <paramref name="hopperPence"/> (one of
    /// 100p where none are named), its coins (the stock ones where none are named) signalled for
    /// <paramref name="coinPulseMs"/>, its lamps and digits.
    /// </summary>
    public static BoardFitment Default(AstraConfiguration configuration, IReadOnlyList<(int Pence, byte Lines)>? coins,
        IReadOnlyList<int>? hopperPence, int coinPulseMs)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, AstraConnections.ReelCoils.Count); i++)
        {
            var window = configuration.ReelIndexWindows is { } w && i < w.Count ? w[i] : (configuration.ReelIndexStart, configuration.ReelIndexEnd);
            devices.Add(Reel(i, window.Item1, window.Item2, configuration.ReelPositions is { } p && i < p.Count ? p[i] : 0,
                configuration.ReelSteps is { } s && i < s.Count ? s[i] : 96));
        }
        var hoppers = hopperPence is { Count: > 0 } h ? h : [100];
        for (var i = 0; i < hoppers.Count; i++)
            devices.Add(Hopper($"hopper{i + 1}", $"out5.hopper{i + 1}", $"in3.hopper{i + 1}", hoppers[i] > 0 ? hoppers[i] : 100));
        devices.Add(CoinMech(coins is { Count: > 0 } c ? c : configuration.CodedCoins ? CodedCoins : StandardCoins, coinPulseMs));
        devices.Add(Lamps());
        devices.Add(Digits());
        return new BoardFitment(devices);
    }
}
