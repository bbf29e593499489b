/*
 * Collects the distinct board numbers used by ROM bindings and layout elements in ascending order,
 * and gives each board a display label from the ROM roles on it.
 */
namespace Sellaren.Layout.Boards.Pluto6.Editing;

using Sellaren.Layout.Boards.Pluto6.Format;

public static class BoardRoster
{
    public static IReadOnlyList<int> Boards(
        IReadOnlyList<RomBinding> roms,
        IReadOnlyList<LayoutElement> elements)
    {
        ArgumentNullException.ThrowIfNull(roms);
        ArgumentNullException.ThrowIfNull(elements);

        var boards = new SortedSet<int>();
        foreach (var rom in roms)
            boards.Add(rom.Board);
        foreach (var element in elements)
            boards.Add(element.Board);

        return [.. boards];
    }

    public static string Label(IReadOnlyList<RomBinding> roms, int board)
    {
        ArgumentNullException.ThrowIfNull(roms);

        // Stations are numbered 1-up by their order among Station ROMs in the list, so if the
        // second Station ROM is on board 5, board 5 is labelled Station 2.
        var station = 0;
        foreach (var rom in roms)
            if (rom.Role == RomRole.Station)
            {
                station++;
                if (rom.Board == board)
                    return $"Station {station}";
            }

        // A board is checked for a Master ROM only when no Station ROM is on it, so Station wins
        // when both roles share a board.
        foreach (var rom in roms)
            if (rom.Board == board && rom.Role == RomRole.Master)
                return "Top box (master)";

        return $"Board {board}";
    }
}
