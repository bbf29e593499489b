using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Layout.Boards.Pluto6.Format;

namespace Sellaren.Layout.Boards.Pluto6;

public sealed partial class Pluto6ProgramLayouts
{
    /// <summary>
    /// What rebinding the layout to another program means on its glass: the plan's report, with
    /// the lamps, buttons and reel windows counted off the whole layout rather than the bare
    /// section the plan was worked out from.
    /// </summary>
    private static RomReplacementReport Report(LayoutManifest source, LayoutDuplication.Plan plan, ProgramRecordStore store)
    {
        var lamps = new HashSet<string>(CabinetLampCatalog.ForImage(plan.ImageSha256, store).Keys, StringComparer.OrdinalIgnoreCase);
        var inputs = new HashSet<string>(CabinetInputCatalog.ForImage(plan.ImageSha256, store).Keys, StringComparer.OrdinalIgnoreCase);
        var lampsUsed = source.Elements.OfType<LampElement>()
            .SelectMany(lamp => new[] { lamp.Lamp.Name, lamp.SecondLamp?.Name })
            .OfType<string>().Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var buttonsUsed = source.Elements.OfType<ButtonElement>()
            .Where(button => button.CoinChannel is null && button.CoinPence is null && button.NotePence is null
                && !string.IsNullOrEmpty(button.Input))
            .Select(button => button.Input)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return plan.Report with
        {
            LampsUsed = lampsUsed,
            MissingLamps = [.. lampsUsed.Where(name => !lamps.Contains(name) && !LampAddress.IsAddress(name))],
            ButtonsUsed = buttonsUsed,
            MissingButtons = [.. buttonsUsed.Where(name => !inputs.Contains(name))],
            ReelWindows = source.Elements.OfType<ReelElement>().Select(reel => reel.ReelIndex).Distinct().Count(),
        };
    }
}
