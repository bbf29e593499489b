using Sellaren.Cabinet;
using Sellaren.Layout.Boards.Adder5;

namespace Sellaren.WinUI.Boards.Adder5;

/// <summary>
/// The Adder 5 cabinet: a Scorpion 5 main board with a video card, whose two chips' frames the
/// host draws on the layout's video screens.
/// </summary>
internal static class Adder5Cabinet
{
    /// <summary>Builds the host of a loaded Adder 5 set.</summary>
    public static EmulatorHost CreateHost(CabinetHostRequest request, Adder5BoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var platform = CabinetPlatforms.For(set);
        return BoardHost.Create(request, platform,
            batteryFile: "battery-" + set.Board + ".nvram", program: set.ProgramJoined,
            build: (saved, _, _) =>
            {
                var boot = platform.Boot(set, saved);
                return new BoardHost.BoardBuild(boot, platform.Wire(set, boot.Board), new Mpu4VideoCabinet());
            });
    }
}
