using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;

namespace Sellaren.Layout.Devices;

/// <summary>
/// The devices one board's cabinet can carry: their kinds, the interfaces
/// and sockets each kind is wired on, a default fitment, the checks a stored
/// fitment must pass, and the board's own device values built from it.
/// </summary>
public interface IDeviceCatalogue
{
    /// <summary>The board key the catalogue answers for.</summary>
    string Board { get; }

    /// <summary>The kinds of device the cabinet can carry.</summary>
    IReadOnlyList<DeviceKind> Kinds { get; }

    /// <summary>The interfaces a kind can be wired on; none for a kind the cabinet cannot carry.</summary>
    IReadOnlyList<string> Interfaces(DeviceKind kind);

    /// <summary>The sockets a kind offers on an interface; none for an interface it does not offer.</summary>
    IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface);

    /// <summary>A freshly fitted device of a kind on an interface, with the set's default settings (the board's own with no set).</summary>
    DeviceFitment Default(DeviceKind kind, string iface, IBoardSet? set);

    /// <summary>The devices the set (or, with none, the board) carries when its layout stores no fitment.</summary>
    CabinetFitment DefaultFitment(IBoardSet? set);

    /// <summary>Why one device cannot be fitted to this cabinet, or null when it can.</summary>
    FitmentIssue? Validate(DeviceFitment device);

    /// <summary>A stored fitment as the board's own device values.</summary>
    /// <exception cref="System.IO.InvalidDataException">A device the board cannot carry.</exception>
    BoardFitment Resolve(CabinetFitment fitment, IBoardSet? set);
}
