using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media.Imaging;
using Sellaren.Layout;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace Sellaren.WinUI.Rendering;

/// <summary>Whether the designer is laying out a filament line, and which one it's laying out.</summary>
internal sealed class LinePreview
{
    /// <summary>Each line's sprite and what went into it, by lamp and line.</summary>
    private readonly Dictionary<(string, int), LineSpriteSource> _sprites = [];

    /// <summary>Which line of <see cref="_lampId"/> is being laid out.</summary>
    private int _line = -1;

    /// <summary>
    /// Lamp whose lines are being laid out; null when none is chosen.
    /// </summary>
    private string? _lampId;
    /// <summary>
    /// When set, every line of _lampId counts as previewed and _line is ignored.
    /// </summary>
    private bool _allLines;
    /// <summary>
    /// The line whose hotspot is being dragged, null between drags; a new key discards the bitmap
    /// and spot below.
    /// </summary>
    private (string, int)? _dragKey;
    /// <summary>
    /// The bitmap the drag's bakes are written into, reused across moves while its size holds.
    /// </summary>
    private WriteableBitmap? _dragBitmap;
    /// <summary>
    /// The newest position not yet baked; positions overwritten here before a bake picks them up
    /// are never baked.
    /// </summary>
    private LampSpot? _dragPending;
    /// <summary>
    /// The position _dragBitmap currently shows, which FinishSpot compares with where the drag
    /// ended.
    /// </summary>
    private LampSpot? _dragShown;
    /// <summary>
    /// True while a bake loop runs, so at most one loop is ever running.
    /// </summary>
    private bool _dragBaking;

    /// <summary>Whether the designer is laying out a filament line.</summary>
    public bool Editing { get; private set; }

    /// <summary>Remembers where a line's sprite is on the surface, and what went into it.</summary>
    public void Register(string lampId, int line, LineSpriteSource source)
    {
        ArgumentNullException.ThrowIfNull(lampId);
        ArgumentNullException.ThrowIfNull(source);
        // Registering the same lamp and line again replaces the earlier source.
        _sprites[(lampId, line)] = source;
    }

    /// <summary>Forgets every line <paramref name="lampId"/> registered.</summary>
    public void ForgetLamp(string lampId)
    {
        // Register rejects a null lampId, so keys are never null and a null lampId removes
        // nothing.
        foreach ((string owner, int line) in _sprites.Keys.Where(key => key.Item1 == lampId).ToList())
        {
            _sprites.Remove((owner, line));
        }
    }

    /// <summary>Forgets every sprite, without touching the pixels behind them.</summary>
    public void ForgetSprites() => _sprites.Clear();

    /// <summary>Turns editing on or off, choosing the filament to lay out when it's on.</summary>
    public void Set(bool editing, string? lampId, int line, bool allLines)
    {
        // Unchanged settings return here, skipping the opacity pass over every sprite.
        if (editing == Editing && string.Equals(lampId, _lampId, StringComparison.Ordinal) && line == _line && allLines == _allLines)
        {
            return;
        }

        Editing = editing;
        _lampId = lampId;
        _line = line;
        _allLines = allLines;

        foreach (((string owner, int ownerLine), LineSpriteSource source) in _sprites)
        {
            // A previewed line shows at full opacity; the rest are dimmed to their filament's
            // brightness, so a brightness of 0.4 gives opacity 0.4.
            source.Sprite.Opacity = IsLinePreviewed(owner, ownerLine) ? 1 : source.Filament.Brightness;
        }
    }

    /// <summary>Whether `line` of `lampId` is what the designer is currently getting ready.</summary>
    public bool IsLinePreviewed(string lampId, int line) => Editing && lampId is not null && string.Equals(lampId, _lampId, StringComparison.Ordinal) && (_allLines || line == _line);

    /// <summary>Moves one line's hotspot while the designer is dragging it.</summary>
    public void PreviewSpot(string lampId, int line, LampSpot spot)
    {
        ArgumentNullException.ThrowIfNull(spot);

        // A line with its own mask isn't shaped by its hotspot.
        if (!Editing || !_sprites.TryGetValue((lampId, line), out LineSpriteSource? source) || source.Mask is not null)
        {
            return;
        }

        // Moves come faster than a bake, so while one bake runs only the latest position waits;
        // a drag of another line starts over.
        if (_dragKey is not (var draggedLamp, var draggedLine) || draggedLamp != lampId || draggedLine != line)
        {
            _dragKey = (lampId, line);
            _dragBitmap = null;
            _dragShown = null;
        }
        _dragPending = spot;

        if (!_dragBaking)
        {
            // Not awaited: the loop drains _dragPending itself and logs its own failures.
            _ = BakeDraggedSpotAsync();
        }
    }

    /// <summary>Ends the drag of `lampId`'s `line` hotspot at `spot`, keeping the last baked sprite
    /// when it was baked for that spot.</summary>
    public void FinishSpot(string lampId, int line, LampSpot spot)
    {
        // Keep the sprite only when nothing is still baking and what it shows is where the drag let go.
        if (_dragKey is (var draggedLamp, var draggedLine)
            && draggedLamp == lampId && draggedLine == line
            && spot is not null && !_dragBaking && _dragPending is null
            && _dragBitmap is { } bitmap && object.Equals(_dragShown, spot)
            && _sprites.TryGetValue((lampId, line), out LineSpriteSource? source))
        {
            // Cached under the final spot, so the next build for these inputs takes this bitmap
            // instead of baking again.
            LineSprites.Remember(source.Picture, source.Mask, spot, source.Cells, source.Round, bitmap);
        }
        // The drag state is cleared whether or not the bitmap was kept; a bake still running then
        // sees the key change and drops its result.
        _dragKey = null;
        _dragBitmap = null;
        _dragPending = null;
        _dragShown = null;
    }

    /// <summary>Pushes the hotspot dragging settled on (see <see cref="PreviewSpot"/>) through the
    /// renderer's pipeline, then onto the sprite — a frame at a time.</summary>
    private async Task BakeDraggedSpotAsync()
    {
        // Set before the first await, so moves arriving during the bake don't start a second loop.
        _dragBaking = true;
        try
        {
            // Stops once no position waits, the drag has ended, or the line is no longer
            // registered.
            while (_dragPending is { } spot && _dragKey is { } key && _sprites.TryGetValue(key, out LineSpriteSource? source))
            {
                // Cleared before awaiting, so a move that arrives during the bake is taken on the
                // next pass.
                _dragPending = null;
                (byte[] pixels, int width, int height)? baked =
                    await LineSprites.BakeAsync(source.Picture, source.Mask, spot, source.Cells, source.Round);

                // Ended or moved on while this baked; the sprite keeps whatever it got to.
                if (_dragKey != key)
                {
                    continue;
                }
                if (baked is not var (bakedPixels, bakedWidth, bakedHeight))
                {
                    continue;
                }

                // The line may have been registered again with another sprite while this baked.
                if (!_sprites.TryGetValue(key, out LineSpriteSource? latest) || !ReferenceEquals(latest.Sprite, source.Sprite))
                {
                    continue;
                }

                // Consecutive moves of the same size rewrite one buffer instead of allocating a
                // bitmap each time.
                _dragBitmap = LineSprites.ToBitmap(bakedPixels, bakedWidth, bakedHeight, _dragBitmap);
                // A reused bitmap is already the sprite's source; Invalidate in ToBitmap redraws
                // it.
                if (!ReferenceEquals(source.Sprite.Source, _dragBitmap))
                {
                    source.Sprite.Source = _dragBitmap;
                }
                // Recorded only after the sprite shows it, so FinishSpot keeps a bitmap only when
                // it matches this spot.
                _dragShown = spot;
            }
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // A bake that fails is logged; the sprite keeps what it last showed.
            CrashLog.AppendUnhandled("LampLinePreview", error, null, false, null);
        }
        finally
        {
            // Cleared even after a failure, so later drags can start a new loop.
            _dragBaking = false;
        }
    }
}
