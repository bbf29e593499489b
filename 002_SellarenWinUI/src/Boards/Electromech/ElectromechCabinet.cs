using Microsoft.UI.Xaml;
using Sellaren.Cabinet;
using Sellaren.Layout.Boards.Electromech;
using Sellaren.WinUI.PacDrive;

namespace Sellaren.WinUI.Boards.Electromech;

/// <summary>
/// The electromechanical cabinet: its netlist board, run by a <see cref="BoardHost"/>, and the
/// circuit editor its Cabinet menu opens. A circuit the editor puts into the layout goes to the
/// window as a program edit, with the profile re-addressed to it.
/// </summary>
internal sealed class ElectromechCabinet : IBoardHostExtension
{
    private readonly ElectromechBoardSet _set;
    private IBoardHostServices _host = null!;
    private CircuitEditorWindow? _editor;

    /// <summary>The circuit the layout holds: the one the machine opened with, then the last one put into it.</summary>
    private byte[] _netlist;

    private ElectromechCabinet(ElectromechBoardSet set)
    {
        _set = set;
        _netlist = set.Netlist;
    }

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

    /// <summary>Opens the circuit editor, the one window an electromech board has.</summary>
    public bool TryShowBoardWindow(string viewId, Window? owner)
    {
        if (viewId != "circuit-editor") return false;
        SellarenWindowChrome.OpenOrFocus(() => _editor, w => _editor = w,
            () => new CircuitEditorWindow(_set.Name, _netlist, PutIntoLayout));
        return true;
    }

    /// <summary>Hands the window an edited circuit, with the profile re-addressed from the circuit it replaces.</summary>
    private bool PutIntoLayout(byte[] netlist)
    {
        var before = _netlist;
        _netlist = netlist;
        _host.RaiseBoardProgramEdited(new BoardProgramEdit(netlist, (profileJson, after) =>
        {
            var profile = ElectromechBoardSet.ReadProfile(profileJson)
                ?? throw new InvalidOperationException("The layout carries no electromech profile to re-address.");
            return ElectromechBoardSet.ProfileJson(ElectromechProfileRebind.Rebind(profile, before, after), _set.Name);
        }, "The circuit"));
        return true;
    }

    public void Dispose() => _editor?.Close();
}
