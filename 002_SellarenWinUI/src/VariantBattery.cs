using Sellaren.Cabinet;
using Sellaren.Layout;

namespace Sellaren.WinUI;

/// <summary>
/// The battery a bundle plays: the file its board's platform names, else one in the data folder
/// per layout and per ROM variant, so two variants of a game never share their RAM.
/// </summary>
internal static class VariantBattery
{
    public static string PathFor(LayoutBundle bundle, string? bundlePath = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        string? own;
        try
        {
            var platform = CabinetPlatforms.For(bundle.Manifest.Board);
            own = bundlePath is null ? platform.BatteryPathFor(bundle) : platform.BatteryPathFor(bundle, bundlePath);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or KeyNotFoundException or NotSupportedException)
        {
            own = null;
        }
        if (own is not null) return own;
        var id = bundle.Manifest.Id;
        var variant = bundle.ResolveRomVariant()?.Id;
        return SellarenStorage.BatteryPath(string.IsNullOrEmpty(id) ? "battery.nvram"
            : variant is null ? $"battery-{id}.nvram" : $"battery-{id}-{variant}.nvram");
    }
}
