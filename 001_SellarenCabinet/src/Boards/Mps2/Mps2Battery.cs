/*
 * Exposes an Mps2Board's RAM as the cabinet's battery. Capture returns the RAM bytes, Restore
 * loads a 2048-byte image and then resets the board, and the companion members do nothing.
 */
using Sellaren.Core.Boards.Mps2;
using Sellaren.Layout.Boards.Mps2;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Mps2;

public sealed class Mps2Battery(Mps2Board board) : ICabinetBattery
{
    private readonly Mps2Board _board = board ?? throw new ArgumentNullException(nameof(board));

    public byte[] Capture() => _board.Ram.ToArray();

    public string? Restore(ReadOnlySpan<byte> image)
    {
        // A wrong length returns the reason and neither loads the image nor resets the board. A
        // null return means the image was taken.
        if (image.Length != 2048)
        {
            return $"it is {image.Length} bytes, not the board's {2048}.";
        }
        _board.LoadRam(image);
        _board.Reset();
        return null;
    }

    public void ClearAndReset()
    {
        // Clearing passes an empty span as the image, then resets just as Restore does.
        _board.LoadRam(ReadOnlySpan<byte>.Empty);
        _board.Reset();
    }

    /// <summary>Nothing: the battery is the RAM image alone.</summary>
    public void LoadCompanions(string batteryPath)
    {
    }

    /// <summary>Nothing, the same reason.</summary>
    public object? CaptureCompanions() => null;

    /// <summary>Nothing, the same reason.</summary>
    public void WriteCompanions(string batteryPath, object? captured)
    {
    }
}
