using Sellaren.Layout.Linked;

namespace Sellaren.Layout.Editing;

/// <summary>
/// Which board the artist has framed, and what that means to everything else in the editor.
/// G1.9.9: navigation here lands on the machine the artist is working on and nowhere else,
/// and what is framed is never moved by a click the frame did not ask for.
/// </summary>
public static class MachineFocus
{
    /// <summary>
    /// The boards that can be brought into focus: only where there is a choice of more than one,
    /// because a layout with a single board has nothing to switch between and a control that is
    /// always there and never does anything would be decoration.
    /// </summary>
    public static IReadOnlyList<LinkedSeat> FocusableSeats(IReadOnlyList<LinkedSeat> seats)
    {
        ArgumentNullException.ThrowIfNull(seats);
        // Only linked seats are candidates. An unlinked seat is never focusable, whatever its
        // board.
        List<LinkedSeat> linked = [.. seats.Where(seat => seat.IsLinked)];
        // One linked seat among any number of seats gives an empty list, not a list of one.
        return linked.Count < 2 ? [] : linked;
    }

    /// <summary>
    /// Whether an element belongs in view when this board is the one in focus. G1.9.9.1a:
    /// that is, whether it is on that board. With no board in focus, every element is in view.
    /// </summary>
    public static bool Reaches(int? focusedBoard, LayoutElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return focusedBoard is null || element.BoardIndex == focusedBoard;
    }

    /// <summary>
    /// The focused board that still exists, or none. G1.9.9.1a: a focus that names a board the
    /// layout no longer has is put down rather than held — a label for "Board 2" on a layout whose
    /// boards are 0 and 1 is worse than no label, because it names hardware that is not there.
    /// </summary>
    public static int? Reconcile(int? focusedBoard, IReadOnlyList<LinkedSeat> focusable)
    {
        ArgumentNullException.ThrowIfNull(focusable);
        // Checked against the focusable list, so once fewer than two seats are linked that list is
        // empty and any focus is dropped.
        return focusedBoard is int board && focusable.Any(seat => seat.BoardIndex == board)
            ? board
            : null;
    }

    /// <summary>
    /// What that board is called. The reference the binding names is never shown to an artist
    /// (G1.9.6), and the official name is "Linked Display" (G1.9.9.1) — so the surface names the
    /// seat, and says what is missing rather than going silent when there is none.
    /// </summary>
    public static string LabelFor(IReadOnlyList<LinkedSeat> focusable, int board)
    {
        ArgumentNullException.ThrowIfNull(focusable);
        // "Board 3" is used both when no focusable seat has index 3 and when that seat's Label is
        // null.
        return focusable.FirstOrDefault(seat => seat.BoardIndex == board) is { Label: { } label }
            ? label
            : $"Board {board}";
    }

    /// <summary>
    /// The same selection moved to another board: the shape and the lamps unchanged, only
    /// where they are lit.
    /// </summary>
    public static LayoutElement MoveTo(LayoutElement element, int board)
    {
        ArgumentNullException.ThrowIfNull(element);
        // A copy; the element passed in is left unchanged.
        return element with { BoardIndex = board };
    }
}
