using Microsoft.UI.Xaml;
using Sellaren.Layout.Boards.Electromech;

namespace Sellaren.WinUI.Boards.Electromech;

/// <summary>
/// The electromech cabinet's circuit editor. A circuit the editor puts into the layout goes to
/// the window as a program edit, with the profile re-addressed to it.
/// </summary>
internal sealed partial class ElectromechCabinet
{
    private CircuitEditorWindow? _editor;

    /// <summary>The circuit the layout holds: the one the machine opened with, until another is put into it.</summary>
    private byte[]? _netlist;

    /// <summary>Opens the circuit editor, the one window an electromech board has.</summary>
    public bool TryShowBoardWindow(string viewId, Window? owner)
    {
        if (viewId != "circuit-editor") return false;
        SellarenWindowChrome.OpenOrFocus(() => _editor, w => _editor = w,
            () => new CircuitEditorWindow(_set.Name, _netlist ?? _set.Netlist, PutIntoLayout));
        return true;
    }

    /// <summary>Hands the window an edited circuit, with the profile re-addressed from the circuit it replaces.</summary>
    private bool PutIntoLayout(byte[] netlist)
    {
        _netlist = netlist;
        _host.RaiseBoardProgramEdited(new BoardProgramEdit(netlist, (profileJson, displaced) =>
        {
            var profile = ElectromechBoardSet.ReadProfile(profileJson)
                ?? throw new InvalidOperationException("The layout carries no electromech profile to re-address.");
            return ElectromechBoardSet.ProfileJson(ElectromechProfileRebind.Rebind(profile, displaced, netlist), _set.Name);
        }, "The circuit"));
        return true;
    }

    partial void CloseEditor() => _editor?.Close();
}
