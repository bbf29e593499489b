using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Lamps;
using Sellaren.Core.Devices.Reels;
using Sellaren.Core.Devices.SegmentDisplays;

namespace Sellaren.Core.Boards;

/// <summary>
/// The device specs the boards' fitments are built from: stepper reels, hoppers and slides, coin
/// mechs, lamp banks and digit displays, with the timings of the stock parts.
/// </summary>
public static class BoardDevices
{
    /// <summary>The four-coil drive order of a stock stepper reel.</summary>
    public static ReelPhaseTable StepperPhases { get; } = ReelPhaseTable.FromSequence([0x03, 0x06, 0x0C, 0x09]);

    /// <summary>The half-step drive order of a stock stepper reel.</summary>
    public static ReelPhaseTable HalfStepPhases { get; } =
        ReelPhaseTable.FromSequence([0x01, 0x03, 0x02, 0x06, 0x04, 0x0C, 0x08, 0x09]);

    /// <summary>
    /// A stepper reel of <paramref name="positions"/> steps a turn whose index opto sees the steps
    /// from <paramref name="indexStart"/> to <paramref name="indexEnd"/>.
    /// </summary>
    public static DeviceSpec Reel(string id, int positions, int indexStart, int indexEnd, int initialPosition,
        DeviceConnection connection, bool halfStep = false, bool inverted = false)
    {
        positions = Math.Max(1, positions);
        var length = Math.Clamp(indexEnd - indexStart + 1, 1, positions);
        var index = new ReelIndexWindow(((indexStart % positions) + positions) % positions, length, (byte)(inverted ? 0 : 1));
        var settings = new ReelSettings(positions, halfStep ? HalfStepPhases : StepperPhases,
            halfStep ? ReelDecode.HalfStep : ReelDecode.Phase, index, null,
            ((initialPosition % positions) + positions) % positions, ReelJumps.Hold, 0);
        return new DeviceSpec(id, DeviceKind.Reel, settings, connection);
    }

    /// <summary>A hopper, slide or tube paying coins of <paramref name="pencePerCoin"/>.</summary>
    public static DeviceSpec Hopper(string id, int pencePerCoin, DeviceTiming timing, DeviceConnection connection,
        int capacity = 500, int fill = 200, HopperBooking booking = HopperBooking.BeamExit)
    {
        var settings = new HopperSettings(pencePerCoin, capacity, Math.Min(fill, capacity),
            timing.Units(180), timing.Units(120), timing.Units(25), timing.QuantumCycles, booking, null);
        return new DeviceSpec(id, DeviceKind.Hopper, settings, connection);
    }

    /// <summary>A coin mech that signals each coin on its line for the stock pulse time.</summary>
    public static DeviceSpec CoinMech(string id, IEnumerable<(PortBit Line, int Pence)> coins, DeviceTiming timing,
        DeviceConnection connection, int pulseTrainPence = 0)
    {
        var channels = coins.Select((c, i) => new CoinChannel(i, c.Pence, c.Line)).ToArray();
        var settings = new CoinMechSettings(timing.Units(30), timing.Units(50), timing.Units(50), timing.Units(100),
            0, pulseTrainPence, timing.QuantumCycles, channels);
        return new DeviceSpec(id, DeviceKind.CoinMech, settings, connection);
    }

    /// <summary>A bank of <paramref name="count"/> lamps.</summary>
    public static DeviceSpec Lamps(string id, int count, DeviceConnection connection, LampIntegration integration = LampIntegration.Latched)
        => new(id, DeviceKind.Lamps, new LampBankSettings(count, integration), connection);

    /// <summary>A display of <paramref name="digits"/> seven-segment digits.</summary>
    public static DeviceSpec Digits(string id, int digits, DeviceConnection connection)
        => new(id, DeviceKind.SegmentDisplay, new SegmentDisplaySettings(digits), connection);

    /// <summary>Each coin line as the port bit it pulses: line <c>n</c> is bit <c>n % 8</c> of port <c>port + n / 8</c>.</summary>
    public static PortBit Line(int port, int line) => new(port + line / 8, (byte)(1 << (line % 8)));

    /// <summary>Each bit set in <paramref name="mask"/> as a coin line of <paramref name="port"/>; the lowest bit for a mask of several.</summary>
    public static PortBit Mask(int port, byte mask) => new(port, mask == 0 ? (byte)0 : (byte)(mask & -mask));

    /// <summary>An input number as its switch column and bit.</summary>
    public static PortBit Input(int input) => new(input / 8, (byte)(1 << (input % 8)));

    /// <summary>Reads <c>prefix</c> followed by a decimal number from <paramref name="point"/>.</summary>
    public static bool TryParse(string? point, string prefix, out int value)
    {
        value = -1;
        return point is not null && point.StartsWith(prefix, StringComparison.Ordinal)
            && int.TryParse(point.AsSpan(prefix.Length), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>Point names <c>prefix1</c> to <c>prefixN</c>.</summary>
    public static IReadOnlyList<string> Points(string prefix, int count, int first = 1)
        => [.. Enumerable.Range(first, count).Select(i => prefix + i.ToString(System.Globalization.CultureInfo.InvariantCulture))];
}
