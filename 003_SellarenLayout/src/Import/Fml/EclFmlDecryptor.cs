// Stand-in: the ECL cipher that protects distributed layout files belongs to the program that wrote
// them and is not available to this build, so no encrypted container is opened here. A layout file
// that already holds the plain stream (its sections read whole) is taken as its own content; any
// other file is refused as no container this build can open.
using System.Security.Cryptography;

namespace Sellaren.Layout.Import.Fml;

/// <summary>Opens layout files for <see cref="FmlImporter"/>: the plain layout stream a file holds.</summary>
public sealed class EclFmlDecryptor : IFmlDecryptor
{
    /// <summary>Whether the file holds a layout this build can open: a whole run of sections ending at the end-of-data marker.</summary>
    public static bool IsEclContainer(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        try
        {
            return FmlSections.ReadHead(bytes) is { IsComplete: true } sections && sections.End <= bytes.Length;
        }
        catch (Exception e) when (e is InvalidDataException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>The plain layout the file holds.</summary>
    /// <exception cref="CryptographicException">The file is not a layout this build can open.</exception>
    public byte[] Decrypt(byte[] container)
    {
        ArgumentNullException.ThrowIfNull(container);
        if (!IsEclContainer(container))
        {
            throw new CryptographicException("The layout is encrypted, and this build cannot open encrypted layouts.");
        }

        return (byte[])container.Clone();
    }

    /// <summary>The first <paramref name="maxBytes"/> bytes of the plain layout a stream holds, or fewer where it ends first.</summary>
    public static byte[] DecryptHead(Stream stream, int maxBytes)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentOutOfRangeException.ThrowIfNegative(maxBytes);
        var head = new byte[maxBytes];
        int read = 0, got;
        while (read < maxBytes && (got = stream.Read(head, read, maxBytes - read)) > 0)
        {
            read += got;
        }

        return read == maxBytes ? head : head[..read];
    }
}
