using System.Text.RegularExpressions;
using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Layout.Devices;

/// <summary>Binds the editor's visual elements to the cabinet's devices — one shared rule.</summary>
/// <remarks>
/// A device's index counts only the devices of its own kind, in fitment order.
/// </remarks>
public static partial class DeviceBindings
{
    /// <summary>
    /// The lazy stem takes letters only and the digits run to the end, so "reel12" gives stem
    /// "reel" and 12, while "reel1a" does not match.
    /// </summary>
    [GeneratedRegex(@"^(?<stem>[A-Za-z]+?)(?<n>\d+)$", RegexOptions.CultureInvariant)]
    private static partial Regex Numbered();

    /// <summary>The widget's index for <paramref name="id"/> among the devices it counts.</summary>
    /// <remarks>
    /// Ids are what a ROM's settings name ("reel0", "hopper3").
    /// </remarks>
    public static int? IndexOf(IReadOnlyList<DeviceFitment> devices, DeviceKind kind, string? id, string defaultStem)
    {
        // A blank id binds nothing, and the stem fallback is not tried either.
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        var n = 0;
        // A null device list is treated as empty, so only the stem fallback can bind.
        foreach (var device in devices ?? [])
        {
            if (device.Kind != kind)
            {
                continue;
            }

            // Ids are compared ordinally and the first match wins. With reel "a", hopper "h" and
            // reel "b", "b" is reel 1.
            if (device.Id == id)
            {
                return n;
            }

            n++;
        }

        // An id naming no device of this kind falls back to its number when it
        // has the defaults' stem ("reel3" is 3), so a layout numbered by
        // position still binds.
        var numbered = Numbered().Match(id);
        // The stem must match exactly, case included. A number too large for an int gives no
        // index, and the number is never checked against how many devices there are.
        return numbered.Success && numbered.Groups["stem"].Value == defaultStem && int.TryParse(numbered.Groups["n"].ValueSpan, out var i)
            ? i
            : null;
    }

    /// <summary>The manifest with every bound element's index derived from its
    /// device binding, in the base elements and in each skin.</summary>
    public static LayoutManifest Resolve(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        var devices = manifest.DevicesForJson;
        var elements = ResolveElements(manifest.Elements, devices);

        // Skins carry their own elements, so each is bound too.
        var skinned = false;
        var skins = new List<LayoutSkin>(manifest.Skins.Count);
        foreach (var skin in manifest.Skins)
        {
            var bound = ResolveElements(skin.Elements, devices);
            // A skin whose elements needed no change is kept as the same instance.
            skinned |= !ReferenceEquals(bound, skin.Elements);
            skins.Add(ReferenceEquals(bound, skin.Elements) ? skin : skin with { Elements = bound });
        }

        // Nothing rebound means the caller gets the very same manifest back.
        return ReferenceEquals(elements, manifest.Elements) && !skinned
            ? manifest
            : manifest with { Elements = elements, Skins = skinned ? skins : manifest.Skins };
    }

    private static IReadOnlyList<LayoutElement> ResolveElements(IReadOnlyList<LayoutElement> elements, IReadOnlyList<DeviceFitment> devices)
    {
        // Copy-on-first-change: a list needing no change is returned as-is.
        List<LayoutElement>? list = null;
        for (var i = 0; i < elements.Count; i++)
        {
            var bound = Bind(elements[i], devices);
            if (!ReferenceEquals(bound, elements[i]))
            {
                // The copy is made only at the first change; the elements before it are the
                // originals.
                list ??= [.. elements];
                list[i] = bound;
            }
        }

        return list ?? elements;
    }

    private static LayoutElement Bind(LayoutElement element, IReadOnlyList<DeviceFitment> devices)
    {
        // The id is the binding; the index is derived from it. Where no index
        // can be derived, the element stays as written.
        switch (element)
        {
            // An index that already matches returns the element itself, which keeps the no-change
            // path allocation-free.
            case ReelElement { Reel: { } reel } r
                when IndexOf(devices, DeviceKind.Reel, reel, "reel") is { } ri && ri != r.ReelIndex:
                return r with { ReelIndex = ri };

            // Prize cards count among the reels and use the same "reel" stem.
            case PrizeCardElement { Reel: { } reel } p
                when IndexOf(devices, DeviceKind.Reel, reel, "reel") is { } pi && pi != p.ReelIndex:
                return p with { ReelIndex = pi };

            case HopperIndicatorElement { Hopper: { } hopper } h
                when IndexOf(devices, DeviceKind.Hopper, hopper, "hopper") is { } hi && hi != h.HopperIndex:
                return h with { HopperIndex = hi };

            default:
                return element;
        }
    }
}
