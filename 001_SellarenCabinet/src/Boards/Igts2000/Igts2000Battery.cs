using Sellaren.Core.Boards.Igts2000;
using Sellaren.Core.Devices;

namespace Sellaren.Cabinet.Boards.Igts2000;

/// <summary>
/// The IGT 2000's battery-backed memory as one image, RAM first (1 MiB), then EEPROM (2 KiB).
/// A battery that is only RAM (1 MiB) is read as well: the RAM is loaded and the EEPROM is left as it is.
/// </summary>
public sealed class Igts2000Battery : ICabinetBattery
{
    /// <summary>
    /// 1,048,576 bytes of RAM plus 2,048 of EEPROM, so 1,050,624 bytes in all.
    /// </summary>
    public const int ImageSize = (1 << 20) + (2 << 10);

    private readonly Igts2000Board _board;

    public Igts2000Battery(Igts2000Board board) => _board = board ?? throw new ArgumentNullException(nameof(board));
    /// <summary>The image the boot binds, RAM first at $00000 then EEPROM at $100000 (1 MiB + 2 KiB); `null` when the set files none.</summary>
    public byte[]? SetImage { get; init; }

    /// <summary>
    /// The set's batsave bytes: <paramref name="eeprom"/> after <paramref name="ram"/>, the same order this platform reads back, or just
    /// <paramref name="ram"/> when a set filed no EEPROM.
    /// </summary>
    public static byte[]? Image(byte[]? ram, byte[]? eeprom) => (ram, eeprom) switch
    {
        ({ } r, { } e) => [.. r, .. e],
        _ => ram,
    };

    /// <summary>Whether <paramref name="length"/> is a battery this board can seat: its whole image, or the RAM alone.</summary>
    public static bool Fits(int length) => length is 0x100000 or ImageSize;

    /// <summary>
    /// Splits a battery into its RAM and the EEPROM behind it; a battery that is not a whole image is returned as the RAM with a `null` EEPROM.
    /// </summary>
    public static (byte[] Ram, byte[]? Eeprom) Split(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Any other length, including a RAM-only 0x100000 battery, comes back whole as the RAM.
        // The range slices are new arrays.
        return image.Length == ImageSize ? (image[..0x100000], image[0x100000..]) : (image, null);
    }

    public byte[] Capture()
    {
        ReadOnlySpan<byte> ram = _board.Ram, eeprom = _board.Eeprom;
        // The image length follows the board's buffers as they are now, not ImageSize.
        byte[] image = new byte[ram.Length + eeprom.Length];
        ram.CopyTo(image.AsSpan(0, ram.Length));
        eeprom.CopyTo(image.AsSpan(ram.Length, eeprom.Length));
        return image;
    }

    public string? Restore(ReadOnlySpan<byte> image)
    {
        // A wrong length is refused before anything is loaded, so the board is left as it was.
        if (!Fits(image.Length))
            return $"it is {image.Length} bytes, not the board's {ImageSize} (or its RAM's {0x100000}).";
        _board.LoadRam(image[..0x100000]);
        // A RAM-only image leaves the EEPROM as it was.
        if (image.Length == ImageSize)
            _board.LoadEeprom(image[0x100000..]);
        // Reset after loading, so the board starts from the restored memory.
        _board.Reset();
        return null;
    }

    public void ClearAndReset()
    {
        // Only the RAM is loaded, from an empty span; the EEPROM is not touched here.
        _board.LoadRam(ReadOnlySpan<byte>.Empty);
        _board.Reset();
    }

    /// <summary>No companion: the image <i>is</i> the machine's RAM (and EEPROM), so there is nothing beside it to read.</summary>
    public void LoadCompanions(string batteryPath) { }

    public object? CaptureCompanions() => null;
    public void WriteCompanions(string batteryPath, object? captured) { }
}
