using System.Text.Json;

namespace Sellaren.Layout.Devices;

/// <summary>The cabinet's own fitment: the devices one machine actually carries
/// and where each one is wired.</summary>
public sealed record CabinetFitment(IReadOnlyList<DeviceFitment> Devices)
{
    /// <summary>The cabinet's fitment, or <see langword="null"/> when it
    /// declares none.</summary>
    public static CabinetFitment? Read(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // A declared but empty device list still gives a fitment, and it validates with no issues.
        return manifest.DevicesForJson is { } devices ? new CabinetFitment(devices) : null;
    }

    /// <summary>Every problem in the fitment that can be found without a catalogue.</summary>
    /// <remarks>
    /// Without a catalogue these are a missing id, an id two devices share and
    /// two devices on one socket.
    /// </remarks>
    public IReadOnlyList<FitmentIssue> Validate() => Validate(catalogue: null);

    /// <summary>Every problem in the fitment, with the sockets the catalogue marks shared exempt.</summary>
    public IReadOnlyList<FitmentIssue> Validate(IDeviceCatalogue? catalogue)
    {
        var issues = new List<FitmentIssue>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var owners = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var device in Devices)
        {
            // A blank id is reported once and that device's sockets are not checked at all.
            if (string.IsNullOrWhiteSpace(device.Id))
            {
                issues.Add(new(device.Id ?? string.Empty, "A device needs an id."));
                continue;
            }

            // Each repeat after the first is reported, so three devices sharing "reel0" give two
            // issues; the repeats' sockets are still checked.
            if (!seen.Add(device.Id))
            {
                issues.Add(new(device.Id, $"The id '{device.Id}' is used by more than one device."));
            }

            foreach (var (role, point) in device.ToConnection().Points)
            {
                // Shared sockets and non-socket values never enter the owner map, so they can
                // never collide.
                if (!IsPointRole(role, point) || IsShared(catalogue, device, role, point))
                {
                    continue;
                }

                // Two devices on one socket is the collision this exists to catch —
                // unless the catalogue marks that socket as shared.
                if (owners.TryGetValue(point, out var owner) && owner != device.Id)
                {
                    // Owners are compared by id, so devices that share an id never clash here on a
                    // socket; the repeated id is reported above instead.
                    issues.Add(new(device.Id, $"'{point}' is already wired to '{owner}'."));
                }
                else
                {
                    // The first device to claim a socket keeps it, so every later clash names that
                    // first owner.
                    owners[point] = device.Id;
                }
            }
        }

        return issues;
    }

    // A socket is shared only where the catalogue marks that exact point shared
    // for the role's family.
    private static bool IsShared(IDeviceCatalogue? catalogue, DeviceFitment device, string role, string point)
    {
        if (catalogue is null)
        {
            return false;
        }

        // The family is the text before the first dot, e.g. "lines.10" gives "lines"; a role
        // without a dot is its own family.
        var family = role.Split('.')[0];

        return catalogue
            .Points(device.Kind, device.Interface)
            .Any(p => p.Shared && p.Role == family && p.Name == point);
    }

    // Bus ids, types, manufacturers and serials are not sockets. A name that
    // parses as a number or a boolean is a *value* ("count": 3, "igt": true)
    // that never competes for a socket either.
    private static readonly HashSet<string> SharedRoles = new(StringComparer.Ordinal)
    {
        "bus", "type", "manufacturer", "serial",
    };

    private static bool IsPointRole(string role, string point) =>
        point.Length > 0 &&
        !bool.TryParse(point, out _) &&
        !long.TryParse(point, out _) &&
        !SharedRoles.Contains(role);
}
