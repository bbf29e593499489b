namespace Sellaren.Layout.Editing;

/// <summary>
/// The press-drag-release-click state machine for drawing an outline, kept free of pixels and
/// Sixlabors - the direct counterpart of <see cref="NodeDrag"/>.
///
/// The control owns the timer and the keys; this only takes points and an answer. Moving a point
/// that already exists is a different gesture and <see cref="NodeDrag"/>'s, so a drag over an
/// existing node reaches that state machine instead of this one.
/// </summary>
public sealed class OutlineGesture
{
    /// <summary>
    /// How far the cursor must move from a press before the gesture is a drag rather than a click,
    /// in screen pixels.
    /// </summary>
    public const double DragThresholdPixels = 3;

    /// <summary>
    /// How far a freehand sample must be from the previous point before it is taken, in screen pixels.
    /// </summary>
    public const double SampleSpacingPixels = 1.5;

    /// <summary>
    /// The longest gap between two clicks that still finishes the outline, in milliseconds.
    /// </summary>
    public const double DoubleClickMilliseconds = 500;

    /// <summary>
    /// How far apart two clicks may be and still count as a double-click, in screen pixels -
    /// measured from where the previous click landed.
    /// </summary>
    public const double DoubleClickPixels = 4;

    /// <summary>The points so far, in the order they were dropped.</summary>
    public IReadOnlyList<(double X, double Y)> Points => _points;

    /// <summary>True between dropping the first point and closing or cancelling.</summary>
    public bool IsOpen => _points.Count > 0;

    /// <summary>True while the button is down and the outline is taking a stroke.</summary>
    public bool IsDrawing => _drawing;

    /// <summary>The last position given to <see cref="Press"/> or <see cref="Move"/>.</summary>
    public (double X, double Y)? Pointer { get; private set; }

    /// <summary>Whether <see cref="Pointer"/> is within snapping range of the first point.</summary>
    public bool InSnapRange { get; private set; }

    /// <summary>The closed outline once <see cref="OutlineStep.Closed"/> has been reported, else null.</summary>
    public IReadOnlyList<(double X, double Y)>? Result { get; private set; }

    /// <summary>
    /// The point the drawn line should run out to at the cursor: the cursor itself, or the snap
    /// point where it is in range, and null before anything is drawn.
    /// </summary>
    public (double X, double Y)? RubberBandEnd
        => _points.Count == 0 ? null : InSnapRange ? _points[0] : Pointer;

    /// <summary>
    /// Whether a key is one the drawing gesture acts on, so a control can mark it handled
    /// before anything switches elements or moves the selection.
    ///
    /// Backspace and Enter only - Escape is a <c>Preview</c> key, consumed before a control's
    /// <c>KeyDown</c> could see it, and the control's own handler is what turns it into a
    /// cancelled shape.
    /// </summary>
    public static bool IsOutlineKey(int key) => key == BackspaceKey || key == EnterKey;

    /// <summary>
    /// A primary press at <paramref name="x"/>,<paramref name="y"/>, when no stroke is in
    /// progress.
    ///
    /// Returns <see cref="OutlineStep.Closed"/> with <see cref="Result"/> set when the press lands
    /// in snapping range of the first point of an outline that can close, and finishes the outline
    /// when the press is the second click of a double-click. Otherwise the press drops a point and
    /// starts a stroke, reporting <see cref="OutlineStep.Started"/> for the first point and
    /// <see cref="OutlineStep.PointAdded"/> for any later one.
    /// </summary>
    public OutlineStep Press(double x, double y, double unitsPerScreenPixel, double milliseconds)
    {
        // A press while a stroke is still going, such as from another button, is ignored.
        if (_drawing)
        {
            return OutlineStep.None;
        }

        // Thresholds are in screen pixels; multiplying by this scale compares them in the
        // outline's own units.
        var scale = ExtractOutline.PositiveScale(unitsPerScreenPixel);
        var point = (x, y);
        Pointer = point;
        // A new press clears any earlier Result, so a closed outline is not reported twice.
        Result = null;

        if (_points.Count > 0)
        {
            // Snapping is tested before the double-click, so a click on the first point closes the
            // outline as it stands instead of going through Finish.
            if (WouldCloseAt(point, scale))
            {
                return Close();
            }

            // Both gaps are measured from the previous press: within 500 ms and within 4 screen
            // pixels, which is 4 × scale in outline units.
            if (milliseconds - _lastClickMilliseconds <= DoubleClickMilliseconds
                && ExtractOutline.Distance(point, _lastClickAt) <= DoubleClickPixels * scale)
            {
                // Clearing this stops a third quick click from pairing with the second one, for
                // example after Finish reports NeedsMorePoints. The second click of the pair drops
                // no point.
                _lastClickMilliseconds = double.NegativeInfinity;
                return Finish();
            }
        }

        _drawing = true;
        _strokeIsFreehand = false;
        _pressedAt = point;
        // Every press is a candidate first click; a freehand release takes that back again.
        _lastClickMilliseconds = milliseconds;
        _lastClickAt = point;

        var started = _points.Count == 0;
        _points.Add(point);

        // The stroke begins at the pressed point, so the fitting in Release keeps the stroke's
        // anchor.
        _strokeStart = _points.Count - 1;
        InSnapRange = WouldCloseAt(point, scale);
        return started ? OutlineStep.Started : OutlineStep.PointAdded;
    }

    /// <summary>
    /// A move to <paramref name="x"/>,<paramref name="y"/>, with or without the button down.
    ///
    /// While drawing it becomes a freehand stroke once it has travelled
    /// <see cref="DragThresholdPixels"/> from the press, and each move at least
    /// <see cref="SampleSpacingPixels"/> from the last point then adds a sample. A move does not
    /// itself close the outline.
    /// </summary>
    public OutlineStep Move(double x, double y, double unitsPerScreenPixel)
    {
        if (_points.Count == 0)
        {
            return OutlineStep.None;
        }

        var scale = ExtractOutline.PositiveScale(unitsPerScreenPixel);
        var point = (x, y);
        Pointer = point;

        if (_drawing)
        {
            // Once a stroke turns freehand it stays freehand, even if the cursor comes back near
            // the press.
            if (!_strokeIsFreehand && ExtractOutline.Distance(point, _pressedAt) >= DragThresholdPixels * scale)
            {
                _strokeIsFreehand = true;
            }

            // The spacing is measured from the last kept point rather than the last move, so a
            // slow drag still adds samples.
            if (_strokeIsFreehand
                && ExtractOutline.Distance(point, _points[^1]) >= SampleSpacingPixels * scale)
            {
                _points.Add(point);
            }
        }

        InSnapRange = WouldCloseAt(point, scale);
        return _drawing && _strokeIsFreehand ? OutlineStep.Drawing : OutlineStep.Moved;
    }

    /// <summary>
    /// A release at <paramref name="x"/>,<paramref name="y"/>. A stroke that never travelled
    /// <see cref="DragThresholdPixels"/> was a click, whose point <see cref="Press"/> already
    /// dropped, and reports <see cref="OutlineStep.Moved"/>. A freehand stroke ends at the release
    /// point and is fitted on its own by <see cref="ExtractOutline.Simplify"/>, so the points placed
    /// before it keep their own look; it then closes the outline when the release was in snapping
    /// range, and reports <see cref="OutlineStep.StrokeEnded"/> otherwise.
    /// </summary>
    public OutlineStep Release(double x, double y, double unitsPerScreenPixel)
    {
        if (!_drawing)
        {
            return OutlineStep.None;
        }

        // The release position goes through Move first, so the threshold test and the last sample
        // both see it.
        Move(x, y, unitsPerScreenPixel);
        _drawing = false;

        // Press already dropped a click's point, so a click's release adds nothing.
        if (!_strokeIsFreehand)
        {
            return OutlineStep.Moved;
        }

        var scale = ExtractOutline.PositiveScale(unitsPerScreenPixel);
        // The stroke ends exactly at the release point, unless the last sample already sits there.
        if (_points[^1] is var last && (last.X != x || last.Y != y))
        {
            _points.Add((x, y));
        }

        // A freehand stroke is not a click, so the next press must not be taken as the second half
        // of a double-click with the press that started this stroke.
        _lastClickMilliseconds = double.NegativeInfinity;

        // Only this stroke's points are fitted, so points from an earlier click or an earlier
        // stroke on the same outline are never smoothed as part of it.
        var fitted = ExtractOutline.Simplify(_points.GetRange(_strokeStart, _points.Count - _strokeStart), 0.75 * scale);
        // The stroke's raw samples are replaced where they stand by the fitted ones; earlier
        // points keep their indices.
        _points.RemoveRange(_strokeStart, _points.Count - _strokeStart);
        _points.AddRange(fitted);

        // Pointer cannot be null here, because the Move above set it to the release point.
        if (WouldCloseAt(Pointer!.Value, scale))
        {
            return Close();
        }

        InSnapRange = false;
        return OutlineStep.StrokeEnded;
    }

    /// <summary>
    /// Enter or a double-click: closes the shape when <see cref="ExtractOutline.CanClose"/> holds,
    /// and reports <see cref="OutlineStep.NeedsMorePoints"/> otherwise - so an outline the user
    /// never finished cannot be committed as a shape with no area.
    /// </summary>
    public OutlineStep Finish()
    {
        if (_points.Count == 0)
        {
            return OutlineStep.None;
        }

        // Finishing while the button is still down would otherwise strand `_drawing = true`, and the
        // next `Press` would be ignored. `Close` clears the same flag too; this covers the
        // `NeedsMorePoints` exit that it does not reach.
        _drawing = false;

        // The button is already released at this point, so the outline stays open for more points
        // when it cannot close.
        if (!ExtractOutline.CanClose(_points))
        {
            return OutlineStep.NeedsMorePoints;
        }

        return Close();
    }

    /// <summary>
    /// Backspace: takes the last point back off. Reports <see cref="OutlineStep.Emptied"/> when
    /// that was the only one, so the control knows there is nothing left to undo and the next
    /// press of the key cancels the drawing.
    /// </summary>
    public OutlineStep RemoveLast()
    {
        // A point cannot be taken back while the button is still down and a stroke is in progress.
        if (_points.Count == 0 || _drawing)
        {
            return OutlineStep.None;
        }

        _points.RemoveAt(_points.Count - 1);
        // Backspace is a discrete action, not a click, so it must not count toward completing
        // a double-click pair with a click before or after it.
        _lastClickMilliseconds = double.NegativeInfinity;

        InSnapRange = false;
        if (_points.Count == 0)
        {
            // Reset also clears Pointer, so no rubber band is drawn once nothing is left.
            Reset();
            return OutlineStep.Emptied;
        }

        return OutlineStep.PointRemoved;
    }

    /// <summary>Throws the whole drawing away - Escape's job, and what leaving the tool does.</summary>
    public void Reset()
    {
        _points.Clear();
        _drawing = false;
        _strokeIsFreehand = false;
        _strokeStart = 0;
        _lastClickMilliseconds = double.NegativeInfinity;
        InSnapRange = false;
        Pointer = null;
        Result = null;
    }

    /// <summary>True when <paramref name="point"/> is within snapping range of an open outline's first point.</summary>
    private bool WouldCloseAt((double X, double Y) point, double scale)
    {
        // The CanClose test comes first, so _points[0] is only read for an outline that can close.
        if (!ExtractOutline.CanClose(_points) || !ExtractOutline.IsInSnapRange(_points[0], point, scale, SnapPixels))
        {
            return false;
        }

        // The outline may only close once some point has left the first point's snapping range,
        // so a cluster of points around the start never closes into a shape with no area.
        foreach (var p in _points)
        {
            if (!ExtractOutline.IsInSnapRange(_points[0], p, scale, SnapPixels))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Seals the points dropped so far into <see cref="Result"/> - the shape's outline, and no more.
    /// </summary>
    private OutlineStep Close()
    {
        // The points are copied before Reset clears the list, so Result does not share the live
        // list.
        var result = _points.ToArray();
        Reset();
        // Reset clears Result, so it has to be set afterwards.
        Result = result;
        return OutlineStep.Closed;
    }

    /// <summary>The virtual-key code of Backspace.</summary>
    private const int BackspaceKey = 8;

    /// <summary>The virtual-key code of Enter.</summary>
    private const int EnterKey = 13;

    /// <summary>How near the first point, in screen pixels, a point must be to close the outline.</summary>
    private const double SnapPixels = 8;

    private readonly List<(double X, double Y)> _points = [];
    /// <summary>
    /// Starting at negative infinity, the gap to the first press is infinite, so it can never count
    /// as a double-click.
    /// </summary>
    private double _lastClickMilliseconds = double.NegativeInfinity;
    private bool _drawing;
    private bool _strokeIsFreehand;
    private int _strokeStart;
    private (double X, double Y) _pressedAt;
    private (double X, double Y) _lastClickAt;
}
