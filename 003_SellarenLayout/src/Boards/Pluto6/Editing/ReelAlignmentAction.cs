using Sellaren.Core.Boards.Pluto6.Programs;

namespace Sellaren.Layout.Boards.Pluto6.Editing;

/// <summary>
/// Moves one reel's home offset and resting step to a hand-set alignment, as
/// an edit the undo stack can take back.
///
/// The chosen value is written onto the record the program's image came
/// from.
/// </summary>
public sealed class ReelAlignmentAction : Layout.Editing.IUndoableEdit
{
    private readonly ProgramRecordStore _store;
    private readonly string _imageSha256;
    private readonly int _romReelIndex;
    private readonly int _beforeOffset;
    private readonly int? _beforeRestingStep;
    private readonly int _afterOffset;
    private readonly int? _afterRestingStep;

    // When this action is a reset rather than an alignment, Redo drops the
    // hand-set alignment again instead of re-applying it.
    private bool _isReset;

    public ReelAlignmentAction(
        ProgramRecordStore store,
        string imageSha256,
        int romReelIndex,
        int beforeOffset,
        int? beforeRestingStep,
        int afterOffset,
        int? afterRestingStep)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        ArgumentException.ThrowIfNullOrWhiteSpace(imageSha256);
        // Only the index is checked; offsets and resting steps go to the record as given.
        ArgumentOutOfRangeException.ThrowIfNegative(romReelIndex);
        _imageSha256 = imageSha256;
        _romReelIndex = romReelIndex;
        _beforeOffset = beforeOffset;
        _beforeRestingStep = beforeRestingStep;
        _afterOffset = afterOffset;
        _afterRestingStep = afterRestingStep;
    }

    /// <summary>
    /// Aligns one reel – undoing writes the alignment it found.
    /// </summary>
    public static ReelAlignmentAction Apply(
        ProgramRecordStore store,
        string imageSha256,
        int romReelIndex,
        int homeOffset,
        int? restingStep)
    {
        ArgumentNullException.ThrowIfNull(store);
        var record = store.TryGet(imageSha256, out var found) ? found : null;
        if (record is null)
        {
            throw new InvalidOperationException(
                "SELLAREN no longer holds a record for the program this reel belongs to.");
        }

        // The before values are read from the record before Align writes, so Undo restores what
        // was there.
        var action = new ReelAlignmentAction(
            store,
            imageSha256,
            romReelIndex,
            ProgramReelAlignmentEdit.HomeOffsetOf(record, romReelIndex),
            ProgramReelAlignmentEdit.RestingStepOf(record, romReelIndex),
            homeOffset,
            restingStep);
        action.Align(homeOffset, restingStep);
        return action;
    }

    /// <summary>
    /// Takes a hand-set alignment back off the record – or returns nothing
    /// when there was no hand-set alignment to take back.
    /// </summary>
    public static ReelAlignmentAction? Reset(
        ProgramRecordStore store,
        string imageSha256,
        int romReelIndex)
    {
        ArgumentNullException.ThrowIfNull(store);
        var record = store.TryGet(imageSha256, out var found) ? found : null;
        if (record is null)
        {
            throw new InvalidOperationException(
                "SELLAREN no longer holds a record for the program this reel belongs to.");
        }
        // With no hand-set alignment there is nothing to undo, so no action is returned for the
        // stack.
        if (!ProgramRecordOverlay.HasHandSetAlignment(record, romReelIndex))
        {
            return null;
        }

        // These are read before forgetting, and Undo writes them back through Align.
        int beforeOffset = ProgramReelAlignmentEdit.HomeOffsetOf(record, romReelIndex);
        int? beforeRestingStep = ProgramReelAlignmentEdit.RestingStepOf(record, romReelIndex);
        store.ForgetHandSetAlignment(imageSha256, romReelIndex);
        store.TryGet(imageSha256, out var cleared);
        // The after values are what the record shows once the hand-set alignment is gone. Redo
        // forgets again rather than writing them.
        return new ReelAlignmentAction(
            store,
            imageSha256,
            romReelIndex,
            beforeOffset,
            beforeRestingStep,
            ProgramReelAlignmentEdit.HomeOffsetOf(cleared, romReelIndex),
            ProgramReelAlignmentEdit.RestingStepOf(cleared, romReelIndex)) { _isReset = true };
    }

    public void Undo() => Align(_beforeOffset, _beforeRestingStep);

    public void Redo()
    {
        // A reset is redone by forgetting again, so Redo repeats exactly what Reset did.
        if (_isReset)
        {
            _store.ForgetHandSetAlignment(_imageSha256, _romReelIndex);
            return;
        }
        Align(_afterOffset, _afterRestingStep);
    }

    private void Align(int offset, int? restingStep)
    {
        // The record is fetched again on every call, so each write starts from the store's current
        // state rather than a copy held by this action.
        var record = _store.TryGet(_imageSha256, out var found) ? found : null;
        if (record is null)
        {
            throw new InvalidOperationException(
                "SELLAREN no longer holds a record for the program this reel belongs to.");
        }
        _store.SaveLayout(
            ProgramReelAlignmentEdit.SetAlignment(record, _romReelIndex, offset, restingStep));
    }
}
