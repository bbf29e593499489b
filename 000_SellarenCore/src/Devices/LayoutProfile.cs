namespace Sellaren.Core.Devices;

/// <summary>
/// The sizes the devices dialog is laid out at, in device-independent pixels
/// before the window's own scale.
/// </summary>
/// <param name="DialogW">The dialog's width.</param>
/// <param name="DialogH">The dialog's height.</param>
/// <param name="PickerW">The width of its list of fitted devices.</param>
public sealed record LayoutProfile(double DialogW, double DialogH, double PickerW)
{
    /// <summary>The sizes in use.</summary>
    public static LayoutProfile Current { get; } = new(760, 560, 240);
}
