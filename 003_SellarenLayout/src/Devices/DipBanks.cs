using System.Globalization;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Devices.Switches;

namespace Sellaren.Layout.Devices;

/// The DIP-bank device kind: a bank of eight switches.
///
/// Settings are a SwitchBankSettings; the connection carries no points,
/// just the interface.
public static class DipBanks
{
    /// <summary>
    /// The interface name given to every bank's connection; the connection carries no points.
    /// </summary>
    public const string Interface = "dipBank";

    /// One bank as a fitment.
    public static DeviceFitment Fitted(string id, byte value = 0)
        => DeviceCatalogueSupport.ToJson(Spec(id, value), new DeviceTiming(1000000L, 1L));

    /// Banks dip1, dip2, ... as fitments.
    public static IEnumerable<DeviceFitment> Defaults(params byte[] values)
        => values.Select((v, i) => Fitted("dip" + (i + 1).ToString(CultureInfo.InvariantCulture), v));

    /// A fitted bank as the typed value.
    public static DeviceSpec Resolve(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return new DeviceSpec(
            device.Id,
            DeviceKind.DipBank,
            DeviceSettingsJson.ReadSwitchBank(device.Settings, new SwitchBankSettings(Array.Empty<BankSwitch>())),
            device.ToConnection());
    }

    /// A bank's bits from a fitment and the profile. Absent banks read the
    /// profile's own value, so their absence changes nothing.
    public static byte Value(BoardFitment fitment, int index, byte profileValue)
    {
        ArgumentNullException.ThrowIfNull(fitment);
        // The index counts only DIP banks, in fitment order. A missing bank or settings of another
        // type falls back to the profile value.
        if (fitment.OfKind(DeviceKind.DipBank).ElementAtOrDefault(index)?.Settings is not SwitchBankSettings settings)
        {
            return profileValue;
        }
        return Pack(settings);
    }

    /// Packs switches 1..8 into bits 0..7.
    public static byte Pack(SwitchBankSettings bank)
    {
        ArgumentNullException.ThrowIfNull(bank);
        var value = 0;
        // A switch named "1" sets bit 0 and "8" sets bit 7; any other switch names are ignored.
        // For example, switches 1 and 3 on pack to 0b101 = 5.
        for (var i = 1; i <= 8; i++)
        {
            if (bank.IsOn(i.ToString(CultureInfo.InvariantCulture)))
            {
                value |= 1 << (i - 1);
            }
        }
        return (byte)value;
    }

    private static DeviceSpec Spec(string id, byte value)
    {
        var switches = new List<BankSwitch>(8);
        // This is the inverse of Pack: bit i-1 sets switch "i", so 5 turns on switches 1 and 3 and
        // leaves the other six off.
        for (var i = 1; i <= 8; i++)
        {
            switches.Add(new BankSwitch(
                i.ToString(CultureInfo.InvariantCulture),
                (value & (1 << (i - 1))) != 0,
                null));
        }
        return new DeviceSpec(
            id,
            DeviceKind.DipBank,
            new SwitchBankSettings(switches),
            DeviceConnection.Of(Interface));
    }
}
