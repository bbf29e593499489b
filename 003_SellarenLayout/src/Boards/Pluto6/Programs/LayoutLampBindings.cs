using Sellaren.Layout.Boards.Pluto6.Format;

namespace Sellaren.Core.Boards.Pluto6.Programs;

/// <summary>The lamps a PluTo 6 layout binds, by name.</summary>
public static class LayoutLampBindings
{
    /// <summary>
    /// Every lamp name the layout's elements bind, in element order, repeats kept: each lamp
    /// element's lamp and the lamps blended and lined over it, each button's lamp, and each reel
    /// window's row lamps. Empty names are left out.
    /// </summary>
    public static IEnumerable<string> Of(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        foreach (var element in manifest.Elements)
        {
            IEnumerable<string?> names = element switch
            {
                LampElement lamp => [lamp.Lamp, .. (lamp.Blend ?? []).Select(blend => blend.Lamp), .. (lamp.Lines ?? []).Select(line => line.Lamp)],
                ButtonElement button => [button.Lamp],
                ReelWindowElement window => (window.EffectiveRowLamps ?? []).Select(row => row.Lamp),
                _ => [],
            };
            foreach (var name in names)
            {
                if (!string.IsNullOrEmpty(name))
                {
                    yield return name;
                }
            }
        }
    }
}
