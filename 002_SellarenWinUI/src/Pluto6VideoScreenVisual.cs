using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Cabinet;
using Sellaren.Layout;
using Sellaren.WinUI.Rendering;

namespace Sellaren.WinUI;

/// <summary>
/// A video screen: the latest frame of one of the board's output surfaces,
/// in its own WriteableBitmap.
/// </summary>
internal sealed class Pluto6VideoScreenVisual : Sellaren.WinUI.Rendering.IBoardVisual
{
    private readonly VideoScreenElement _element;
    private readonly Image _picture;
    private WriteableBitmap? _bitmap;
    private CalypsoFrame? _lastFrame;

    /// <param name="element">
    /// The screen as declared in the layout document.
    /// <see cref="VideoScreenElement.Source"/> is the position in the board's
    /// list of output surfaces this screen shows. The host is a one-cell grid
    /// holding only the bitmap.
    /// </param>
    public Pluto6VideoScreenVisual(VideoScreenElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        _element = element;
        _picture = new Image
        {
            Stretch = CabinetRenderHelpers.ToStretch(element.Fit),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        Grid host = new();
        host.Children.Add(_picture);
        Visual = EmptyVideoScreenVisual.Frame(element, host);
    }

    public FrameworkElement Visual { get; }

    /// <param name="frame">
    /// A frame whose <see cref="CabinetFrame.BoardState"/> is not a Pluto 6
    /// snapshot is ignored.
    /// </param>
    public void Update(CabinetFrame frame)
    {
        if (frame.BoardState is not Sellaren.Cabinet.Boards.Pluto6.Engine.Pluto6CabinetSnapshot snapshot)
        {
            return;
        }
        // A screen on a linked board shows that board's own surfaces, not
        // the master's. A screen on board 0 keeps the top-level surfaces.
        System.Collections.Generic.IReadOnlyList<CalypsoFrame> surface = snapshot.Video;
        // The screen's board number is read through the base layout element.
        int board = _element.BoardIndex;
        if (board != 0)
        {
            // If no linked board has this number, the screen falls back to the top-level surfaces.
            foreach (Sellaren.Cabinet.Boards.Pluto6.Engine.BoardSnapshot own in snapshot.Boards)
            {
                if (own.Board == board)
                {
                    surface = own.Video;
                    break;
                }
            }
        }
        IReadOnlyList<CalypsoFrame> outputs = surface;
        // An out-of-range source leaves the previous picture on screen.
        if (_element.Source < 0 || _element.Source >= outputs.Count)
        {
            return;
        }
        SetFrame(outputs[_element.Source]);
    }

    private void SetFrame(CalypsoFrame frame)
    {
        // A frame equal to the last one shown is skipped, so an unchanged surface costs no copy.
        if (frame == null || frame == _lastFrame)
        {
            return;
        }
        _lastFrame = frame;
        int width = frame.Width;
        int height = frame.Height;
        byte[] bytes = frame.Pixels;
        // Where the screen is mounted turned, its raster has to be turned to
        // read upright.
        if (_element.Rotation != Sellaren.Core.Video.VideoRotation.Normal
            && bytes.Length >= width * height * 4)
        {
            // Reading the bytes as 32-bit values moves each pixel as one unit, so its four
            // channels stay together.
            uint[] pixels = MemoryMarshal.Cast<byte, uint>(bytes.AsSpan(0, width * height * 4)).ToArray();
            bytes = MemoryMarshal.AsBytes<uint>(Sellaren.Core.Video.VideoTurn.Turn<uint>(pixels, width, height, _element.Rotation)).ToArray();
            (width, height) = Sellaren.Core.Video.VideoTurn.TurnedSize(width, height, _element.Rotation);
        }
        // The bitmap is replaced only when the (turned) size changes. The Image must then be
        // pointed at the new one.
        if (_bitmap == null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
        {
            _bitmap = new WriteableBitmap(width, height);
            _picture.Source = _bitmap;
        }
        using (Stream stream = _bitmap.PixelBuffer.AsStream())
        {
            // The copy is clamped to the smaller of the frame and the bitmap buffer, so a frame of
            // the wrong length cannot overrun it.
            stream.Write(bytes, 0, Math.Min(bytes.Length, (int)stream.Length));
        }
        // Without this, the Image keeps drawing the old pixels.
        _bitmap.Invalidate();
    }
}
