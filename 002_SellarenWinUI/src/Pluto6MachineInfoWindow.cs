/*
 * Builds a read-only window that shows fixed machine details and the ROM identity the cabinet
 * reports, using the shared window layout helpers.
 */
using Microsoft.UI.Xaml;

namespace Sellaren.WinUI;

internal sealed class Pluto6MachineInfoWindow : Window
{
    public Pluto6MachineInfoWindow(Pluto6Cabinet host)
    {
        Title = "Machine and ROM info";
        // RomIdentity can be null; in that case the ROM panel shows only a message in place of the
        // path, hash and CompactFlash root.
        var rom = host.RomIdentity;

        // rom.Value is read only in the branch where rom is not null.
        var romPanel = rom is null
            ? Pluto6WindowLayout.Stack(8,
                Pluto6WindowLayout.Header("ROM"),
                Pluto6WindowLayout.Body("The ROM image could not be located from this build's working directory."))
            : Pluto6WindowLayout.Stack(8,
                Pluto6WindowLayout.Header("ROM"),
                Pluto6WindowLayout.Body(rom.Value.ReadyLine),
                Pluto6WindowLayout.Caption("Path"),
                Pluto6WindowLayout.Mono(rom.Value.Path),
                Pluto6WindowLayout.Caption("SHA-256"),
                Pluto6WindowLayout.Mono(rom.Value.ShortSha256),
                Pluto6WindowLayout.Caption("CompactFlash root"),
                Pluto6WindowLayout.Mono(rom.Value.CompactFlashPath));

        Content = Pluto6WindowLayout.Root(Pluto6WindowLayout.Stack(16,
            Pluto6WindowLayout.Title("Machine and ROM"),
            Pluto6WindowLayout.Panel(Pluto6WindowLayout.Stack(8,
                Pluto6WindowLayout.Header("MACHINE"),
                Pluto6WindowLayout.Body("The reference machine"),
                Pluto6WindowLayout.Caption("Pluto 6 board, ColdFire MCF5206e at 40 MHz."))),
            Pluto6WindowLayout.Panel(romPanel)));
        // Sizes the window to 620 by 520, after its content has been set.
        Pluto6WindowLayout.Prepare(this, 620, 520);
    }
}
