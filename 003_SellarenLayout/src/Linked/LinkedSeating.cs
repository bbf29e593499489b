namespace Sellaren.Layout.Linked;

/// <summary>A board's number of linked stations and where the count came from.</summary>
public sealed record LinkedSeating(int Stations, string Authority);

/// <summary>One seat: its 1-based number, label, and the indexes to address it.</summary>
public sealed record LinkedSeat(int Number, string Label, int? BoardIndex, int? NodeIndex = null)
{
    /// <summary>
    /// Seat number 1 is the master; numbering starts at one.
    /// </summary>
    public bool IsMaster => Number == 1;

    /// <summary>Whether the seat is a board of this layout, so the designer can frame it.</summary>
    public bool IsLinked => BoardIndex is not null;
}
