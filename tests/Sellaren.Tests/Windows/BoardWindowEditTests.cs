/*
 * Opens an electromechanical layout from a game file and lets the board host's extension put a
 * changed circuit into the layout. It then applies the resulting edit the way the window does and
 * checks that the reopened board set reads the new circuit.
 */
using System.Reflection;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Electromech;
using Sellaren.Layout.Bundles;
using Sellaren.WinUI;
using Xunit;

namespace Sellaren.Tests.Windows;

/// <summary>What a board's own window hands the open layout: an edited circuit.</summary>
public sealed class BoardWindowEditTests : IDisposable
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Each test gets its own temporary folder, removed in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("sellaren-board-edit-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void ACircuitPutIntoTheLayoutFromItsEditorOpensAgain()
    {
        File.WriteAllText(Path.Combine(_dir, "circuit.net"), "Reel reel1\nSwitch start\nSolenoid kicker\n");
        File.WriteAllText(Path.Combine(_dir, "game.gam"), "System ELECTRO\r\nROM circuit.net\r\n");
        // The starter wraps the game file and its circuit into a layout bundle, which is written
        // and read back to give a real bundle.
        var (starter, _) = ProgramLayouts.For("electromech")!.StarterFor(Path.Combine(_dir, "game.gam"), new ProgramLayoutContext(_dir, _dir));
        LayoutBundleWriter.WriteFile(starter, Path.Combine(_dir, "game.sellaren"));
        var bundle = LayoutBundleReader.ReadFile(Path.Combine(_dir, "game.sellaren"));

        using var host = (BoardHost)CabinetHosts.Create("electromech", new CabinetHostRequest { Bundle = bundle, BatteryPath = Path.Combine(_dir, "battery.nvram") });
        BoardProgramEdit? edit = null;
        host.BoardProgramEdited += e => edit = e;
        var circuit = "Reel reel1\nSwitch start\nSwitch coin\nSolenoid kicker\n"u8.ToArray();
        // PutIntoLayout is found by reflection across public and non-public instance members, and
        // the edit it raises is caught by the handler above.
        host.Extension!.GetType().GetMethod("PutIntoLayout", Members)!.Invoke(host.Extension, [circuit]);

        // As the window's ApplyBoardProgramEditAsync puts it into the layout, then the layout reopens.
        var roms = new Dictionary<string, byte[]>(bundle.Roms, StringComparer.OrdinalIgnoreCase);
        // The edited program replaces the game rom, and RebindProfile uses the displaced name to
        // point the profile at the replacement.
        var (manifest, _, displaced) = GameRomReplacement.Apply(bundle.Manifest, roms, edit!.Program);
        var profile = edit.RebindProfile(bundle.ProfileJson!, displaced);
        var reopened = ElectromechBoardSet.Load(new LayoutBundle(manifest, null, roms) { ProfileJson = profile });
        Assert.Equal(circuit, reopened.Netlist);
    }
}
