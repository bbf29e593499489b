using Sellaren.Cabinet;
using Sellaren.Layout.Boards.AceVideo;

namespace Sellaren.WinUI.Boards.AceVideo;

/// <summary>
/// The ACE video cabinet: booted and wired by its platform like any board, with the host drawing
/// the video board's screen from the frames the board publishes.
/// </summary>
internal static class AceVideoCabinet
{
    /// <summary>Builds the host of a loaded ACE video set.</summary>
    public static EmulatorHost CreateHost(CabinetHostRequest request, AceVideoBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var platform = CabinetPlatforms.For(set);
        return BoardHost.Create(request, platform,
            batteryFile: "battery-" + set.Board + ".nvram", program: set.ProgramRom,
            build: (saved, _, _) =>
            {
                var boot = platform.Boot(set, saved);
                return new BoardHost.BoardBuild(boot, platform.Wire(set, boot.Board), new Mpu4VideoCabinet());
            });
    }
}
