using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Core.Boards.Pluto6.Reels;

namespace Sellaren.Layout.Boards.Pluto6.Editing;

/// <summary>
/// One mis-labelled reel symbol renamed, as an edit the undo stack can take
/// back.
///
/// The rename is written onto the record the program's image came from, and
/// the reel theme kept under the old symbol name moves to the new one.
/// </summary>
public sealed class ReelSymbolRenameAction : Layout.Editing.IUndoableEdit
{
    private readonly LayoutEditModel _model;
    private readonly ProgramRecordStore _store;
    private readonly string _imageSha256;
    private readonly string _program;
    private readonly string _bank;
    private readonly string _before;
    private readonly string _after;

    public ReelSymbolRenameAction(
        LayoutEditModel model,
        ProgramRecordStore store,
        string imageSha256,
        string program,
        string bank,
        string before,
        string after)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        ArgumentException.ThrowIfNullOrWhiteSpace(imageSha256);
        ArgumentException.ThrowIfNullOrWhiteSpace(program);
        ArgumentException.ThrowIfNullOrWhiteSpace(bank);
        ArgumentException.ThrowIfNullOrWhiteSpace(before);
        ArgumentException.ThrowIfNullOrWhiteSpace(after);
        _imageSha256 = imageSha256;
        _program = program;
        _bank = bank;
        _before = before;
        _after = after;
    }

    /// <summary>
    /// Gives a reel its own name for a symbol – undoing writes the name found.
    /// </summary>
    public static ReelSymbolRenameAction Apply(
        LayoutEditModel model,
        ProgramRecordStore store,
        string imageSha256,
        string program,
        string bank,
        string before,
        string after)
    {
        // The constructor checks every argument before the first rename is written.
        var action = new ReelSymbolRenameAction(model, store, imageSha256, program, bank, before, after);
        action.Rename(before, after);
        return action;
    }

    /// <summary>
    /// Undo and Redo differ only in swapping the from and to names.
    /// </summary>
    public void Undo() => Rename(_after, _before);

    public void Redo() => Rename(_before, _after);

    private void Rename(string from, string to)
    {
        var record = _store.TryGet(_imageSha256, out var found) ? found : null;
        if (record is null)
        {
            throw new InvalidOperationException(
                "SELLAREN no longer holds a record for the program that prints this symbol.");
        }
        // The record is saved before the theme moves. A missing record throws first, so in that
        // case neither the record nor the theme changes.
        _store.SaveLayout(ProgramReelSymbolEdit.Rename(record, _bank, from, to));
        // The theme key is built from program, bank and symbol name, so the theme follows the name
        // within the same program and bank.
        _model.MoveReelTheme(
            ReelSymbolKey.For(_program, _bank, from),
            ReelSymbolKey.For(_program, _bank, to));
    }
}
