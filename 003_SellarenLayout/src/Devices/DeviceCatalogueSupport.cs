using System.Globalization;
using System.IO;
using System.Text.Json;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Lamps;
using Sellaren.Core.Devices.Reels;
using Sellaren.Core.Devices.SegmentDisplays;
using Sellaren.Core.Devices.Switches;

namespace Sellaren.Layout.Devices;

/// <summary>
/// The shared shape of an <see cref="IDeviceCatalogue"/> implementation: the
/// fitment's settings reader, its JSON writer over a working-settings spec,
/// and the validation that refuses wiring the board cannot carry — one copy,
/// so a missing socket raises the same error in every machine.
/// </summary>
public static class DeviceCatalogueSupport
{
    /// <summary>The fitment's settings, as the JSON writers hold them.</summary>
    public static DeviceFitment ToJson(DeviceSpec spec, DeviceTiming timing)
    {
        ArgumentNullException.ThrowIfNull(spec);

        // Hoppers and coin mechs also take the timing; any other kind throws
        // ArgumentOutOfRangeException.
        JsonElement settings = spec.Kind switch
        {
            DeviceKind.Reel => DeviceSettingsJson.WriteReel(spec.SettingsAs<ReelSettings>()),
            DeviceKind.Hopper => DeviceSettingsJson.WriteHopper(spec.SettingsAs<HopperSettings>(), timing),
            DeviceKind.CoinMech => DeviceSettingsJson.WriteCoinMech(spec.SettingsAs<CoinMechSettings>(), timing),
            DeviceKind.Lamps => DeviceSettingsJson.WriteLampBank(spec.SettingsAs<LampBankSettings>()),
            DeviceKind.SegmentDisplay => DeviceSettingsJson.WriteSegmentDisplay(spec.SettingsAs<SegmentDisplaySettings>()),
            DeviceKind.DipBank => DeviceSettingsJson.WriteSwitchBank(spec.SettingsAs<SwitchBankSettings>()),
            _ => throw new ArgumentOutOfRangeException(nameof(spec), spec.Kind, "No shared settings writer for this kind yet."),
        };

        // The spec's id and connection pass through unchanged; only the settings are converted.
        return DeviceFitment.Create(spec.Id, spec.Kind, settings, spec.Connection);
    }

    /// <summary>A ROM's settings for a device the cabinet carries.</summary>
    public static object ReadSettings(DeviceFitment device, DeviceSpec template, DeviceTiming timing)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(template);

        // The reader is picked by the device's kind, but the template's settings are cast to that
        // kind, so the two kinds must agree.
        return device.Kind switch
        {
            DeviceKind.Reel => DeviceSettingsJson.ReadReel(device.Settings, template.SettingsAs<ReelSettings>()),
            DeviceKind.Hopper => DeviceSettingsJson.ReadHopper(device.Settings, template.SettingsAs<HopperSettings>(), timing),
            DeviceKind.CoinMech => DeviceSettingsJson.ReadCoinMech(device.Settings, template.SettingsAs<CoinMechSettings>(), timing),
            DeviceKind.Lamps => DeviceSettingsJson.ReadLampBank(device.Settings, template.SettingsAs<LampBankSettings>()),
            DeviceKind.SegmentDisplay => DeviceSettingsJson.ReadSegmentDisplay(device.Settings, template.SettingsAs<SegmentDisplaySettings>()),
            DeviceKind.DipBank => DeviceSettingsJson.ReadSwitchBank(device.Settings, template.SettingsAs<SwitchBankSettings>()),
            _ => throw new ArgumentOutOfRangeException(nameof(device), device.Kind, "No shared settings reader for this kind yet."),
        };
    }

    /// <summary>Why one device's wiring cannot be built on the targeted machine, or none.</summary>
    public static FitmentIssue? Validate(IDeviceCatalogue catalogue, DeviceFitment device, string techName, Func<string, bool>? skipRole = null)
    {
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(device);

        // The checks run kind, then interface, then points, and stop at the first failure, so a
        // device yields at most one issue.
        if (!catalogue.Kinds.Contains(device.Kind))
        {
            return new(device.Id, $"An {techName} cabinet cannot carry a {device.Kind}.");
        }

        if (!catalogue.Interfaces(device.Kind).Contains(device.Interface))
        {
            return new(device.Id, $"The {techName} has no '{device.Interface}' interface for a {device.Kind}.");
        }

        // Every wired point must be a socket the catalogue offers for this kind and interface.
        var allowed = catalogue.Points(device.Kind, device.Interface);
        // Number and boolean values are not skipped here, so they must be offered as points unless
        // skipRole exempts their role.
        foreach (var (role, point) in device.ToConnection().Points)
        {
            if (skipRole is not null && skipRole(role))
            {
                continue;
            }

            // Role and name must both match an offered point; the Shared flag plays no part here.
            if (!allowed.Any(p => p.Role == role && p.Name == point))
            {
                return new(device.Id, $"The {techName} has no '{point}' for the {role}.");
            }
        }

        return null;
    }

    /// <summary>
    /// Each coin channel's line, from the connection's "lines.&lt;pence&gt;"
    /// point, falling back to the settings' own line; a channel with neither
    /// is refused.
    /// </summary>
    public static CoinMechSettings WireCoins(
        DeviceFitment device,
        CoinMechSettings settings,
        DeviceConnection connection,
        Func<string, PortBit?> parseLine)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(parseLine);

        var channels = new List<CoinChannel>();
        foreach (var channel in settings.Channels)
        {
            // The key is built in the invariant culture, so a 10p channel always reads "lines.10".
            var point = connection.Point($"lines.{channel.Pence.ToString(CultureInfo.InvariantCulture)}");
            // A line parsed from the connection overrides the line held in the settings.
            if (parseLine(point) is { } line)
            {
                channels.Add(channel with { Line = line });
                continue;
            }

            // A negative port or a zero mask counts as no line.
            if (channel.Line.Port < 0 || channel.Line.Mask == 0)
            {
                throw new InvalidDataException($"{device.Id}: the {channel.Pence}p coin has no line.");
            }

            channels.Add(channel);
        }

        // Channels keep their order, and a new settings record is returned.
        return settings with { Channels = channels };
    }
}
