using System.Collections.Frozen;
using System.IO;
using Sellaren.Core.Boards;
using Sellaren.Core.Devices;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Boards.Mpu4;
using Sellaren.Layout.Boards.Mpu4Plasma;
using Sellaren.Layout.Boards.Mpu4Video;
using Sellaren.Layout.Boards.Mpu5;
using Sellaren.Layout.Boards.AceSys1;
using Sellaren.Layout.Boards.AceVideo;
using Sellaren.Layout.Boards.M1ab;
using Sellaren.Layout.Boards.Proconn;
using Sellaren.Layout.Boards.Mach2000;
using Sellaren.Layout.Boards.PclMaxi;
using Sellaren.Layout.Boards.Splus;
using Sellaren.Layout.Boards.Sys85;
using Sellaren.Layout.Boards.Impact;
using Sellaren.Layout.Boards.Pluto5;
using Sellaren.Layout.Boards.Scorpion1;
using Sellaren.Layout.Boards.Scorpion2;
using Sellaren.Layout.Boards.Scorpion4;
using Sellaren.Layout.Boards.Scorpion5;
using Sellaren.Layout.Boards.Space;
using Sellaren.Layout.Boards.Mps2;
using Sellaren.Layout.Boards.Mpu2;
using Sellaren.Layout.Boards.Mpu3;
using Sellaren.Layout.Boards.Sru;
using Sellaren.Layout.Boards.Sys5;
using Sellaren.Layout.Boards.Sys80;
using Sellaren.Layout.Boards.Sys83;
using Sellaren.Layout.Boards.Astra;

namespace Sellaren.Layout.Bundles;

/// <summary>
/// The printed devices each board's wiring runs by - and the one place a layout's fitment becomes
/// a typed <see cref="BoardFitment"/>.
///
/// A catalogue is <b>per board</b>, never global. An absent catalogue is not an empty one: a layout
/// that carries devices for a board without a catalogue fails naming the missing catalogue.
/// </summary>
public static class DeviceCatalogues
{
    /// <summary>
    /// Keys compare ordinally, so a board key must match exactly, case included: "MPU4" finds no
    /// catalogue. The map is only read after it is built.
    /// </summary>
    private static readonly FrozenDictionary<string, IDeviceCatalogue> Catalogues =
        new Dictionary<string, IDeviceCatalogue>(StringComparer.Ordinal)
        {
            ["mpu4"] = Mpu4DeviceCatalogue.Instance,
            ["mpu4video"] = Mpu4VideoDeviceCatalogue.Instance,
            ["mpu4plasma"] = Mpu4PlasmaDeviceCatalogue.Instance,
            ["mpu5"] = Mpu5DeviceCatalogue.Instance,
            ["pluto5"] = Pluto5DeviceCatalogue.Instance,
            ["mps2"] = Mps2DeviceCatalogue.Instance,
            ["mpu2"] = Mpu2DeviceCatalogue.Instance,
            ["mpu3"] = Mpu3DeviceCatalogue.Instance,
            ["sru"] = SruDeviceCatalogue.Instance,
            ["sys80"] = Sys80DeviceCatalogue.Instance,
            ["scorpion1"] = Scorpion1DeviceCatalogue.Instance,
            ["scorpion2"] = Scorpion2DeviceCatalogue.Instance,
            ["scorpion5"] = Scorpion5DeviceCatalogue.Instance,
            ["sys85"] = Sys85DeviceCatalogue.Instance,
            ["impact"] = ImpactDeviceCatalogue.Instance,
            ["sys5"] = Sys5DeviceCatalogue.Instance,
            ["space"] = SpaceDeviceCatalogue.Instance,
            ["acesys1"] = AceSys1DeviceCatalogue.Instance,
            ["acevideo"] = AceVideoDeviceCatalogue.Instance,
            ["proconn"] = ProconnDeviceCatalogue.Instance,
            ["sys83"] = Sys83DeviceCatalogue.Instance,
            ["m1ab"] = M1abDeviceCatalogue.Instance,
            ["scorpion4"] = Scorpion4DeviceCatalogue.Instance,
            ["astra"] = AstraDeviceCatalogue.Instance,
            ["mach2000"] = Mach2000DeviceCatalogue.Instance,
            ["pclmaxi"] = PclMaxiDeviceCatalogue.Instance,
            ["igtsplus"] = SplusDeviceCatalogue.Instance,
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>The boards carrying a device catalogue.</summary>
    public static IReadOnlyCollection<string> Boards => Catalogues.Keys;

    /// <summary>The catalogue of a board, or null when that board carries no printed devices.</summary>
    public static IDeviceCatalogue? For(string board)
        => Catalogues.TryGetValue(board, out var catalogue) ? catalogue : null;

    /// <summary>
    /// The devices this layout fits, resolved through its board - or null when it fits none. A
    /// cabinet whose layout will not take it is refused rather than silently dropped.
    /// </summary>
    public static BoardFitment? Resolve(LayoutManifest manifest, IBoardSet? set)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // A layout with no cabinet fitment resolves to null before any catalogue is looked up. A
        // board without a catalogue is therefore only an error once devices are actually fitted.
        var cabinet = CabinetFitment.Read(manifest);
        if (cabinet is null)
        {
            return null;
        }

        // The null from For becomes an error here because devices were declared; returning null
        // instead would drop the cabinet without a word.
        var catalogue = For(manifest.Board)
            ?? throw new InvalidDataException(
                $"The layout fits cabinet devices, but board '{manifest.Board}' has no device catalogue in this build.");

        // Every issue is collected before throwing, so one message lists each faulty device,
        // joined by "; ".
        var issues = cabinet.Validate(catalogue);
        if (issues.Count > 0)
        {
            throw new InvalidDataException(
                "The layout's devices are not valid: " + string.Join("; ", issues.Select(i => $"{i.DeviceId}: {i.Message}")));
        }

        // The board set may be null; it is handed on to the catalogue as given.
        return catalogue.Resolve(cabinet, set);
    }
}
