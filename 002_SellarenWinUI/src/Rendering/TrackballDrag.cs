using System;
using System.Collections.Generic;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// Follows one pointer's drag and turns its movement into whole trackball counts, carrying the fractional remainder
/// over to the next move.
/// </summary>
public sealed class TrackballDrag
{
    private Double _lastX, _lastY;
    private Double _remainderX, _remainderY;

    public Boolean Active { get; private set; }

    public UInt32 PointerId { get; private set; }

    /// <summary>Whether the point lies on any of the screens that has a non-empty size.</summary>
    public static Boolean OnScreen(IEnumerable<SeatBounds> screens, Double x, Double y)
    {
        ArgumentNullException.ThrowIfNull(screens);
        foreach (SeatBounds screen in screens)
        {
            // Screens with zero or negative size never match.
            if (screen.Width > 0 && screen.Height > 0 && screen.Contains(x, y))
            {
                return true;
            }
        }

        return false;
    }

    public void Begin(UInt32 pointerId, Double x, Double y)
    {
        Active = true;
        PointerId = pointerId;
        _lastX = x;
        _lastY = y;
        // Clears the previous drag's fraction so it never carries into a new one.
        _remainderX = 0;
        _remainderY = 0;
    }

    public (Int32, Int32) Move(Double x, Double y, Double countsPerUnit)
    {
        // Before Begin or after End, moves yield nothing and the last position is not updated.
        if (!Active)
        {
            return (0, 0);
        }

        _remainderX += (x - _lastX) * countsPerUnit;
        _remainderY += (y - _lastY) * countsPerUnit;
        _lastX = x;
        _lastY = y;

        // The cast truncates toward zero, so each remainder keeps its sign and stays between -1
        // and 1. Three moves of 0.4 counts give 0, 0, then 1 with 0.2 left over.
        Int32 countsX = (Int32)_remainderX;
        Int32 countsY = (Int32)_remainderY;
        _remainderX -= countsX;
        _remainderY -= countsY;
        return (countsX, countsY);
    }

    /// <summary>Ends the drag, returning whether one was in progress.</summary>
    public Boolean End()
    {
        Boolean wasActive = Active;
        Active = false;
        return wasActive;
    }
}
