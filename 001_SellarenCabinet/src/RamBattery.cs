using Sellaren.Core.Boards;

namespace Sellaren.Cabinet;

/// <summary>
/// A cabinet whose battery is nothing but one NVRAM image beside its board.
/// </summary>
public sealed class RamBattery(IBoard board, int size, RamBattery.LoadRam load) : ICabinetBattery
{
    /// <summary>Loads an image of the board's RAM, and wipes it on an empty one.</summary>
    public delegate void LoadRam(ReadOnlySpan<byte> image);

    private readonly byte[]? _setImage;

    /// <summary>The set's own RAM image, fitted to the board.</summary>
    public byte[]? SetImage { get => _setImage; init => _setImage = Fit(value, size); }

    private readonly IBoard _board = board ?? throw new ArgumentNullException(nameof(board));
    private readonly LoadRam _load = load ?? throw new ArgumentNullException(nameof(load));

    /// <summary>Frames an image to the board's RAM.</summary>
    public static byte[]? Fit(byte[]? image, int size)
    {
        if (image is null)
            return null;

        // Fitting always gives a new array of the board's size. A 100-byte image fitted to 64
        // keeps its first 64 bytes. A 32-byte image leaves the last 32 bytes zero.
        var framed = new byte[size];
        image.AsSpan(0, Math.Min(image.Length, size)).CopyTo(framed);
        return framed;
    }

    public byte[] Capture() => _board.Nvram.ToArray();

    public string? Restore(ReadOnlySpan<byte> image)
    {
        // On a size mismatch nothing is loaded and the board is not reset. The returned text is
        // the reason, and null means success.
        if (image.Length != size)
            return $"it is {image.Length} bytes, not the board's {size}.";

        _load(image);
        // The reset comes after loading, so the board starts on the new image.
        _board.Reset();
        return null;
    }

    public void ClearAndReset()
    {
        _load(ReadOnlySpan<byte>.Empty);
        _board.Reset();
    }

    // A RAM battery keeps nothing beside the board's RAM.
    public void LoadCompanions(string batteryPath) { }

    public object? CaptureCompanions() => null;

    public void WriteCompanions(string batteryPath, object captured) { }
}
