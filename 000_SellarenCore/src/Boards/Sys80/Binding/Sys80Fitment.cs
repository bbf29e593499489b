/*
 * Builds the default device list for a System 80 board from its configuration: a reel for each
 * configured reel up to four, a coin mech on the configured inputs, 64 latched lamps and eight
 * digit latches. Connection point names come from Sys80Connections, and Default returns the
 * devices in that order as a BoardFitment.
 */
using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Sys80.Binding;

/// <summary>The devices a System 80 board is fitted with, as its configuration describes them.</summary>
public static class Sys80Fitment
{
    /// <summary>Device times count in milliseconds of the board's clock.</summary>
    public static DeviceTiming Timing { get; } = new(3_000_000, 3_000);

    /// <summary>
    /// An index past 3 keeps its own reel name but shares the fourth reel's coil and opto points.
    /// </summary>
    public static DeviceSpec Reel(int index, int steps, int indexFirst, int indexLast, int position = 0)
        => BoardDevices.Reel($"reel{index + 1}", steps, indexFirst, indexLast, position, DeviceConnection.Of("coilPort", ("coils", Sys80Connections.ReelCoils[Math.Clamp(index, 0, 3)]), ("index", Sys80Connections.ReelOptos[Math.Clamp(index, 0, 3)])));

    /// <summary>The coin mech, one input a coin.</summary>
    public static DeviceSpec CoinMech(IEnumerable<(int Input, int Pence)> coins)
    {
        // Materialised once so the coin inputs and the connection lines are built from the same
        // sequence.
        var list = coins.ToArray();
        return BoardDevices.CoinMech("coins", list.Select(c => (BoardDevices.Input(c.Input), c.Pence)), Timing,
            DeviceConnection.Of("parallelLines", [.. list.Select(c => ($"lines.{c.Pence}", Sys80Connections.InputPoint(c.Input)))]));
    }

    public static DeviceSpec Lamps() => BoardDevices.Lamps("lamps", 64, DeviceConnection.Of("latched", ("outputs", "cru.lamps")));

    public static DeviceSpec Digits() => BoardDevices.Digits("digits", 8, DeviceConnection.Of("digitLatches", ("data", "cru.digits")));

    /// <summary>What a configuration fits: its reels, its coin mech, lamps and digits.</summary>
    public static BoardFitment Default(Sys80Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var devices = new List<DeviceSpec>();
        // The count is clamped to 0–4: a negative count fits no reels, six fits four.
        for (var i = 0; i < Math.Clamp(configuration.Reels, 0, Sys80Connections.ReelCoils.Count); i++)
        {
            // Per-reel lists may be shorter than the reel count; a missing entry falls back to
            // window 6–8, 96 steps and position 0, so ReelSteps [200] with three reels gives 200,
            // 96, 96.
            var window = configuration.ReelIndexWindows is { } w && i < w.Count ? w[i] : (First: 6, Last: 8);
            devices.Add(Reel(i, configuration.ReelSteps is { } s && i < s.Count ? s[i] : 96, window.First, window.Last,
                configuration.ReelPositions is { } p && i < p.Count ? p[i] : 0));
        }
        // A null coin list still fits a coin mech, with no coins.
        devices.Add(CoinMech(configuration.Coins ?? []));
        devices.Add(Lamps());
        devices.Add(Digits());
        return new BoardFitment(devices);
    }
}
