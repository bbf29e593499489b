using Sellaren.Core.Sound;
using Sellaren.Layout;
using Sellaren.WinUI.PacDrive;
using Sellaren.WinUI.Rendering;

namespace Sellaren.WinUI;

/// <summary>
/// The part of a cabinet that only one board family has: its own windows, visuals, sounds and
/// readouts. A <see cref="BoardHost"/> runs the machine and hands everything else to its
/// extension; what an extension leaves at its default, the host answers for itself.
/// </summary>
public interface IBoardHostExtension : IDisposable
{
    /// <summary>Whether this board's stepper also runs the boards of the stations it has adopted.</summary>
    bool DrivesLinkedBoards { get; }

    /// <summary>Whether the board's own audio is heard.</summary>
    bool SoundEnabled { get; set; }

    /// <summary>Hands the extension the host it runs under, before anything starts.</summary>
    void Attach(IBoardHostServices host);

    /// <summary>Starts what the extension runs beside the machine.</summary>
    void Start();

    /// <summary>Raises what the last slice left to announce, outside the host's lock.</summary>
    void FlushSignals();

    /// <summary>A lamp source for the PacDrive board, or null where the board offers none.</summary>
    IPacDriveLampSource? CreatePacDriveSource();

    /// <summary>The visual the board draws for a layout element itself, or null to leave it to the layout.</summary>
    IBoardVisual? CreateBoardVisual(LayoutElement element) => null;

    /// <summary>The same, for an element drawn under a layout the designer may be changing.</summary>
    IBoardVisual? CreateBoardVisual(LayoutElement element, LayoutManifest? layout) => CreateBoardVisual(element);

    /// <summary>Whether the machine makes its mechanical noises itself, so the host plays none.</summary>
    bool OwnsMachineSounds => false;

    /// <summary>The extension's own mixer for the mechanical noises, or null to let the host mix them.</summary>
    MachineSoundMixer? MachineSoundMixer => null;

    /// <summary>One line on the state of the machine's sound, for the sound log.</summary>
    string MachineSoundState => string.Empty;

    /// <summary>Takes the editor settings the board reads.</summary>
    void ApplyBoardSettings(EditorSettings settings)
    {
    }

    /// <summary>The machine's own status line, or null for the host's.</summary>
    string? Status => null;

    /// <summary>One line on where the machine is, or null when the board reports none.</summary>
    string? RunReadout => null;

    /// <summary>The longer account behind <see cref="RunReadout"/>.</summary>
    string? RunReadoutDetail => null;

    /// <summary>The machine's fault text, or null while it has none.</summary>
    string? Fault => null;

    /// <summary>A guide through bringing up a machine the program does not know yet.</summary>
    string? BringupNarration => null;

    /// <summary>Empties the cash box; false where the board keeps none.</summary>
    bool CollectCashBox() => false;

    /// <summary>Opens one of the board's own windows; false where the board has none for the view.</summary>
    bool TryShowBoardWindow(string viewId, Microsoft.UI.Xaml.Window? owner) => false;

    /// <summary>The log channels the Log window offers for this board.</summary>
    IReadOnlyList<BoardLogChannel> BoardLogChannels => [];

    /// <summary>The boards a player sits at, on a machine with several.</summary>
    IReadOnlyList<int> PlayerStations => [];

    /// <summary>The station the keyboard reaches, or null on a machine with one.</summary>
    int? KeyboardSeat
    {
        get => null;
        set { }
    }

    /// <summary>Takes the profile the designer saved in place of the one the machine opened with.</summary>
    void AdoptEditedProfile(string before, string after)
    {
    }
}
