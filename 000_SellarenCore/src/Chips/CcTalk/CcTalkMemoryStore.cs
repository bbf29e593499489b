using System.Buffers.Binary;

namespace Sellaren.Core.Chips.CcTalk;

/// <summary>
/// The ccTalk devices' memories as one file beside the battery file: for each
/// device its address and its memory, so a restore gives each device back
/// its own bytes.
/// </summary>
public static class CcTalkMemoryStore
{
    private static ReadOnlySpan<byte> Magic => "CCTM"u8;

    /// <summary>The store's file beside a battery file: the same path with a <c>.cctalk</c> extension.</summary>
    public static string PathBeside(string batteryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(batteryPath);
        return Path.ChangeExtension(batteryPath, ".cctalk");
    }

    /// <summary>The devices' memories as the file's bytes.</summary>
    public static byte[] Save(IReadOnlyList<CcTalkDevice> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        using var stream = new MemoryStream();
        stream.Write(Magic);
        Span<byte> header = stackalloc byte[4];
        BinaryPrimitives.WriteUInt16LittleEndian(header, (ushort)devices.Count);
        stream.Write(header[..2]);
        foreach (var device in devices)
        {
            header[0] = (byte)device.Address;
            BinaryPrimitives.WriteUInt16LittleEndian(header[1..], (ushort)device.Memory.Length);
            stream.Write(header[..3]);
            stream.Write(device.Memory);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Gives each device the memory saved for its address. A file that is not
    /// a store, or is cut short, changes nothing and gives false.
    /// </summary>
    public static bool TryRestore(IReadOnlyList<CcTalkDevice> devices, ReadOnlySpan<byte> bytes)
    {
        ArgumentNullException.ThrowIfNull(devices);
        if (bytes.Length < 6 || !bytes[..4].SequenceEqual(Magic))
        {
            return false;
        }
        var count = BinaryPrimitives.ReadUInt16LittleEndian(bytes[4..]);
        var saved = new Dictionary<int, byte[]>();
        var at = 6;
        for (var i = 0; i < count; i++)
        {
            if (at + 3 > bytes.Length)
            {
                return false;
            }
            int address = bytes[at];
            var length = BinaryPrimitives.ReadUInt16LittleEndian(bytes[(at + 1)..]);
            at += 3;
            if (at + length > bytes.Length)
            {
                return false;
            }
            saved[address] = bytes.Slice(at, length).ToArray();
            at += length;
        }
        foreach (var device in devices)
        {
            if (saved.TryGetValue(device.Address, out var memory) && memory.Length == device.Memory.Length)
            {
                memory.CopyTo(device.Memory, 0);
            }
        }
        return true;
    }
}
