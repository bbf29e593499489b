using Sellaren.Layout.Editing;

namespace Sellaren.WinUI;

public sealed partial class MainWindow
{
    /// <summary>An undoable step of the designer's edit history.</summary>
    internal interface IEditAction : IUndoableEdit
    {
    }
}
