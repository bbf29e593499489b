namespace Sellaren.Layout.Editing;

/// <summary>One change the designer can take back and make again.</summary>
public interface IUndoableEdit
{
    /// <summary>Takes the change back.</summary>
    void Undo();

    /// <summary>Makes the change again.</summary>
    void Redo();
}
