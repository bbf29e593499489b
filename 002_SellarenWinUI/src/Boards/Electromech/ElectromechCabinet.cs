using Sellaren.Cabinet;
using Sellaren.Layout.Boards.Electromech;
using Sellaren.WinUI.PacDrive;

namespace Sellaren.WinUI.Boards.Electromech;

/// <summary>
/// The electromechanical cabinet: its netlist board, run by a <see cref="BoardHost"/>, and the
/// circuit editor its Cabinet menu opens (ElectromechCabinet.Editor.cs).
/// </summary>
internal sealed partial class ElectromechCabinet : IBoardHostExtension
{
    private readonly ElectromechBoardSet _set;
    private IBoardHostServices _host = null!;

    private ElectromechCabinet(ElectromechBoardSet set) => _set = set;

    /// <summary>Builds the host of a loaded electromech set.</summary>
    public static EmulatorHost CreateHost(CabinetHostRequest request, ElectromechBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var platform = CabinetPlatforms.For(set);
        return BoardHost.Create(request, platform,
            batteryFile: "battery-" + set.Board + ".nvram", program: set.Netlist,
            build: (saved, _, _) =>
            {
                var boot = platform.Boot(set, saved);
                return new BoardHost.BoardBuild(boot, platform.Wire(set, boot.Board), new ElectromechCabinet(set));
            });
    }

    public bool DrivesLinkedBoards => false;

    public bool SoundEnabled { get; set; } = true;

    public void Attach(IBoardHostServices host) => _host = host;

    public void Start()
    {
    }

    public void FlushSignals()
    {
    }

    public IPacDriveLampSource? CreatePacDriveSource() => null;

    public void Dispose() => CloseEditor();

    /// <summary>Closes the circuit editor, where one is open.</summary>
    partial void CloseEditor();
}
