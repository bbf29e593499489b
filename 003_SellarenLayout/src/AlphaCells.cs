namespace Sellaren.Layout;

/// <summary>
/// How an alpha display's message falls into its cells: each character takes a cell, except a point or
/// comma, which rides on the character before it and takes none.
/// </summary>
public static class AlphaCells
{
    /// <summary>Whether the character at <paramref name="index"/> is a point or comma, riding on the cell before it.</summary>
    public static bool IsPoint(string text, int index)
    {
        ArgumentNullException.ThrowIfNull(text);
        return index >= 0 && index < text.Length && text[index] is '.' or ',';
    }

    /// <summary>
    /// The part of <paramref name="text"/> that <paramref name="cells"/> cells starting at cell
    /// <paramref name="cellOffset"/> show, each with the points riding on it. A null message shows nothing.
    /// </summary>
    public static string Slice(string? text, int cellOffset, int cells)
    {
        if (string.IsNullOrEmpty(text) || cells <= 0)
        {
            return string.Empty;
        }

        int start = -1, end = text.Length, cell = -1;
        for (int i = 0; i < text.Length; i++)
        {
            // A point before the first character takes a cell of its own, having nothing to ride on.
            if (IsPoint(text, i) && cell >= 0)
            {
                continue;
            }

            cell++;
            if (cell == Math.Max(0, cellOffset))
            {
                start = i;
            }

            if (cell == Math.Max(0, cellOffset) + cells)
            {
                end = i;
                break;
            }
        }

        return start < 0 ? string.Empty : text[start..end];
    }
}
