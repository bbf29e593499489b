namespace Sellaren.WinUI;

/// <summary>
/// Several edits undone and redone as one step: each is applied through the given action, last
/// first on undo, and the finishing action runs once after the whole batch.
/// </summary>
internal abstract class BatchEdit<T>
{
    private readonly IReadOnlyList<T> _edits;
    private readonly Action<T, bool> _apply;
    private readonly Action _finish;

    /// <param name="apply">Applies one edit; true asks for its before state, false for its after state.</param>
    protected BatchEdit(IReadOnlyList<T> edits, Action<T, bool> apply, Action finish)
    {
        _edits = edits;
        _apply = apply;
        _finish = finish;
    }

    public void Undo()
    {
        for (int i = _edits.Count - 1; i >= 0; i--) _apply(_edits[i], true);
        _finish();
    }

    public void Redo()
    {
        foreach (var edit in _edits) _apply(edit, false);
        _finish();
    }
}
