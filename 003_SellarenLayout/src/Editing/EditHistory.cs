namespace Sellaren.Layout.Editing;

/// <summary>
/// Undo/redo over a bounded stack.
/// </summary>
public sealed class EditHistory<TAction> where TAction : class, IUndoableEdit
{
    public const int DefaultDepth = 50;

    private readonly List<TAction> _undo = new();
    private readonly List<TAction> _redo = new();

    public EditHistory(int depth = DefaultDepth)
    {
        // The depth must be at least 1.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(depth);
        Depth = depth;
    }

    public int Depth { get; }
    public int UndoCount => _undo.Count;
    public int RedoCount => _redo.Count;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// Record an action that has already been applied. Drops the oldest once
    /// the stack would go deeper than <see cref="Depth"/>, and clears the
    /// redo stack.
    /// </summary>
    public void Push(TAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        _undo.Add(action);
        // Only one entry can be over the limit at a time, so dropping one from the front is
        // enough.
        if (_undo.Count > Depth) _undo.RemoveAt(0);
        // A new edit makes every undone action unreachable.
        _redo.Clear();
    }

    /// <summary>Revert the newest action; returns it. Null when there is nothing to undo.</summary>
    public TAction? Undo()
    {
        if (_undo.Count == 0) return null;
        var action = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        // The action leaves the undo stack before it runs. If Undo throws, the action is on
        // neither stack.
        action.Undo();
        _redo.Add(action);
        return action;
    }

    /// <summary>Re-apply the most recently undone action; returns it. Null when there is nothing to redo.</summary>
    public TAction? Redo()
    {
        if (_redo.Count == 0) return null;
        var action = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        action.Redo();
        // No trim is needed here: every redo entry came off the undo stack, so the two counts
        // together never pass Depth.
        _undo.Add(action);
        return action;
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }
}
