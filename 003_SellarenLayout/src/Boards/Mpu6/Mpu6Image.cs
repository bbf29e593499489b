using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Sellaren.Layout.Boards.Mpu6;

/// <summary>
/// The image that can be flashed, and how to tell one from anything else.
///
/// An image may arrive as it is, or as a whole flash read with the image
/// 1 MB in, and either of those byte-swapped. All four layouts are told apart
/// here, because which one ended up on disk is a degree of freedom of the dump
/// rather than of the game.
/// </summary>
public static partial class Mpu6Image
{
    /// <summary>
    /// 0x70_0000 is 7 MB, exactly what an 8 MB whole flash read leaves after its first megabyte, so
    /// such a read still passes the length check.
    /// </summary>
    public const int MaxSize = 0x70_0000;
    public const int HeaderWindow = 0x1_0000;

    /// <summary>The operating system's copyright, which an image carries in its first window.</summary>
    static readonly byte[] Copyright = Encoding.ASCII.GetBytes("(C) Barcrest Group");

    /// <summary>
    /// Whether these bytes &mdash; a file's first window &mdash; are an image as
    /// described in the file itself: the operating system's copyright in its
    /// first 64 KB, the entry point a value inside the image, and the length no
    /// more than <see cref="MaxSize"/>.
    /// </summary>
    public static bool IsImage(ReadOnlySpan<byte> start, long length)
    {
        // Fewer than eight bytes cannot hold the big-endian entry point read at offset 4.
        if (start.Length < 8 || length > MaxSize) return false;
        var entry = BinaryPrimitives.ReadUInt32BigEndian(start[4..]);
        // The image is addressed from 0x10_0000, so the entry must fall inside it, past its first
        // 0x400 bytes: a 0x20_0000-byte image needs 0x10_0400 <= entry < 0x30_0000.
        return entry >= 0x10_0400 && entry < 0x10_0000 + length
            && start[..Math.Min(start.Length, HeaderWindow)].IndexOf(Copyright) >= 0;
    }

    /// <summary>Which of the four layouts these bytes are, or <c>null</c> if none.</summary>
    public static Mpu6DumpForm? FormOf(ReadOnlySpan<byte> start, ReadOnlySpan<byte> atImageBase, long length)
    {
        if (IsImage(start, length)) return Mpu6DumpForm.Image;
        // Only the window is swapped for the test, never the whole file.
        if (IsImage(Swapped(start), length)) return Mpu6DumpForm.ByteSwapped;

        // In a whole flash read the image is what follows the first megabyte; zero or less means
        // the file is too short to hold one.
        var image = length - 0x10_0000;
        if (image > 0 && IsImage(atImageBase, image)) return Mpu6DumpForm.WholeFlash;
        if (image > 0 && IsImage(Swapped(atImageBase), image)) return Mpu6DumpForm.WholeFlashByteSwapped;
        return null;
    }

    /// <summary>
    /// The image as it is, swapping it round if that is how the dump arrived,
    /// and cutting it out of a whole flash read; <c>null</c> when the file is
    /// not one of the four layouts.
    /// </summary>
    public static byte[]? Normalise(byte[] file, out Mpu6DumpForm? form)
    {
        ArgumentNullException.ThrowIfNull(file);
        var image = 0x10_0000;
        // A file of 1 MB or less passes an empty second window, which FormOf never tests because
        // its image length is not positive.
        form = FormOf(file[..Math.Min(file.Length, HeaderWindow)],
                      file.Length > image ? file.AsSpan(image, Math.Min(file.Length - image, HeaderWindow)) : default,
                      file.Length);
        // The plain form hands back the caller's own array; the other three return new arrays.
        return form switch
        {
            Mpu6DumpForm.Image                => file,
            Mpu6DumpForm.ByteSwapped           => Swapped(file),
            Mpu6DumpForm.WholeFlash            => file[image..],
            Mpu6DumpForm.WholeFlashByteSwapped => Swapped(file.AsSpan(image)),
            _ => null,
        };
    }

    /// <summary>The refusal that names the forms that would have been taken.</summary>
    public static string Refusal(string fileName, long length) => length > 0x80_0000
        ? string.Create(CultureInfo.InvariantCulture,
          $"{fileName} is {length:N0} bytes, larger than the board's 8 MB flash ({0x80_0000:N0} bytes), so it is not an MPU6 game image.")
        : string.Create(CultureInfo.InvariantCulture,
          $"{fileName} ({length:N0} bytes) is not an MPU6 game image. One starts with the Barcrest operating " +
          $"system, whose copyright is in its first 64 KB, and is at most {MaxSize:N0} bytes; the released sets are 4,390,912" +
          $" bytes (Red Gaming) and 5,111,808 bytes (Alien). A whole 8 MB flash read, or either byte-swapped, is also accepted.");

    /// <summary>
    /// The identity of a game, from the record near its start that carries it.
    ///
    /// <c>GMID</c> sometimes runs together with the name, so it is taken off.
    /// Without a single such record, the cabinet's <c>WIRE</c> marker gives the
    /// machine id alone.
    /// </summary>
    public static Mpu6Identity Identify(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Latin-1 maps each byte to the char of the same value, so the \xNN classes in the
        // patterns match bytes one for one.
        var text = Encoding.Latin1.GetString(image);
        var records = ModelRecord().Matches(text);
        // No record, or several, is ambiguous, so only the cabinet marker is used then.
        if (records.Count == 1)
        {
            var name = records[0].Groups[1].Value;
            if (name.StartsWith("GMID", StringComparison.Ordinal)) name = name[4..];
            // A name empty after this becomes null, while the model number and machine id are
            // still kept.
            name = name.Trim();
            return new(name.Length > 0 ? name : null, records[0].Groups[2].Value, records[0].Groups[3].Value);
        }
        var cabinet = CabinetRecord().Matches(text);
        return new(null, null, cabinet.Count == 1 ? cabinet[0].Groups[1].Value : null);
    }

    static byte[] Swapped(ReadOnlySpan<byte> bytes)
    {
        var data = bytes.ToArray();
        // An odd trailing byte has no partner and stays where it is.
        for (var i = 0; i + 1 < data.Length; i += 2)
        {
            (data[i], data[i + 1]) = (data[i + 1], data[i]);
        }
        return data;
    }

    /// <summary>
    /// <c>0x00 NAME 0x00 MAnnnnn</c>, one to four zeros, then the
    /// four-character machine id.
    /// </summary>
    [GeneratedRegex(@"\x00([\x20-\x7E]{1,48})\x00(MA[0-9]{5})\x00{1,4}([A-Z0-9]{4})", RegexOptions.CultureInvariant)]
    private static partial Regex ModelRecord();

    /// <summary>
    /// <c>0x00 WIRE 0x00</c>, three bytes of any value, then a four-character
    /// wiring code. The marker is NUL-framed, which keeps it a search of its own.
    /// </summary>
    [GeneratedRegex(@"\x00WIRE\x00[\x00-\xFF]{3}([A-Z0-9]{4})", RegexOptions.CultureInvariant)]
    private static partial Regex CabinetRecord();
}
