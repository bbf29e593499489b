/*
 * Mirrors one video output of a board into an Image. Each Update picks the frame for the element's
 * source, and skips it when it is missing, zero-sized or the same object as last time. It rotates
 * the pixels when the element asks for it, then copies them into a WriteableBitmap. That bitmap is
 * rebuilt only when the frame's size changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

using Sellaren.Cabinet;
using Sellaren.Core.Boards;
using Sellaren.Core.Video;
using Sellaren.Layout;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// Shows one of a board's video outputs, copying each new frame's pixels into a bitmap, turned to the element's
/// rotation where it has one.
/// </summary>
internal sealed class VideoFrameVisual : IBoardVisual
{
    private readonly VideoScreenElement _element;
    private readonly Image _picture;
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Compared by reference, so a board that hands back the same frame object is not copied again.
    /// </summary>
    private VideoFrame? _lastFrame;

    public VideoFrameVisual(VideoScreenElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        _element = element;
        _picture = new Image
        {
            Stretch = CabinetRenderHelpers.ToStretch(element.Fit),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        Visual = EmptyVideoScreenVisual.Frame(element, new Grid { Children = { _picture } });
    }

    public FrameworkElement Visual { get; }

    public void Update(CabinetFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        // A single frame only feeds source 0; a list of frames is indexed by the element's source
        VideoFrame? video = frame.BoardState switch
        {
            VideoFrame single when _element.Source == 0 => single,
            IReadOnlyList<VideoFrame> many when _element.Source >= 0 && _element.Source < many.Count => many[_element.Source],
            _ => null
        };

        // A zero width or height would make the WriteableBitmap below unusable, so such frames are
        // dropped and the last picture stays.
        if (video is null || ReferenceEquals(video, _lastFrame) || video.Width == 0 || video.Height == 0)
        {
            return;
        }

        _lastFrame = video;
        Int32 width = video.Width;
        Int32 height = video.Height;
        ReadOnlySpan<UInt32> pixels = video.Pixels;

        if (_element.Rotation != VideoRotation.None)
        {
            pixels = VideoTurn.Turn(pixels, width, height, _element.Rotation);
            (width, height) = VideoTurn.TurnedSize(width, height, _element.Rotation);
        }

        // A new size needs a new bitmap, and the Image is pointed at it. Otherwise the existing
        // bitmap is overwritten in place.
        if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
        {
            _bitmap = new WriteableBitmap(width, height);
            _picture.Source = _bitmap;
        }

        // Each UInt32 pixel becomes four bytes. For example, a 320 by 240 frame gives 307,200
        // bytes.
        ReadOnlySpan<Byte> bytes = MemoryMarshal.AsBytes(pixels);
        using (Stream stream = _bitmap.PixelBuffer.AsStream())
        {
            // The copy is cut to the buffer's length, so it never writes more bytes than the
            // bitmap holds.
            stream.Write(bytes[..Math.Min(bytes.Length, (Int32)stream.Length)]);
        }

        // Without Invalidate the Image keeps showing the previous pixels.
        _bitmap.Invalidate();
    }
}
