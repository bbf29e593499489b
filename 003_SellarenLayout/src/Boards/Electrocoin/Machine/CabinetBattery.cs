using System.Buffers.Binary;
using System.Text;
using Sellaren.Core.Storage;

namespace Sellaren.Core.Boards.Electrocoin.Storage;

/// <summary>What a battery image's header says: its format version and when it was written.</summary>
/// <param name="IsBattery">Whether the image is an Electrocoin battery at all.</param>
/// <param name="HeaderVersion">The format version it was written in; 0 where it is not a battery.</param>
/// <param name="WrittenAtUtc">When it was written, where it says.</param>
public sealed record BatteryImageInfo(bool IsBattery, int HeaderVersion, DateTimeOffset? WrittenAtUtc)
{
    /// <summary>Whether a newer build wrote it, in a format this build does not know.</summary>
    public bool IsNewerThanBuild => IsBattery && HeaderVersion > CabinetBattery.FormatVersion;
}

/// <summary>
/// The Electrocoin battery file: a machine's work RAM behind a header naming the format version,
/// when it was written and the SHA-256 of the game ROM it belongs to. An image is loaded only onto
/// a machine running that ROM, and a battery written by a newer build is never overwritten.
/// Written against the machine, so it sits in the Layout project under Core's namespace.
/// </summary>
public static class CabinetBattery
{
    /// <summary>The format this build writes.</summary>
    public const int FormatVersion = 7;

    private static readonly byte[] Magic = "ECBT"u8.ToArray();
    private const int HeaderBytes = 4 + 4 + 8 + 32 + 4;

    /// <summary>Whether the format can hold this machine's RAM.</summary>
    public static bool Supports(Machine machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        return machine.Nvram.Length is > 0 and <= 0x10000;
    }

    /// <summary>The machine's battery image, or null where the format cannot hold it.</summary>
    public static byte[]? Encode(Machine machine)
    {
        if (!Supports(machine)) return null;
        var ram = machine.Nvram;
        var image = new byte[HeaderBytes + ram.Length];
        Magic.CopyTo(image, 0);
        BinaryPrimitives.WriteInt32LittleEndian(image.AsSpan(4), FormatVersion);
        BinaryPrimitives.WriteInt64LittleEndian(image.AsSpan(8), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Convert.FromHexString(machine.RomSha256).CopyTo(image, 16);
        BinaryPrimitives.WriteInt32LittleEndian(image.AsSpan(48), ram.Length);
        ram.CopyTo(image.AsSpan(HeaderBytes));
        return image;
    }

    /// <summary>Loads an image onto the machine; false, leaving the machine as it was, where it is not this machine's battery.</summary>
    public static bool Decode(byte[] image, Machine machine)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(machine);
        var info = Inspect(image);
        if (!info.IsBattery || info.IsNewerThanBuild) return false;
        int length = BinaryPrimitives.ReadInt32LittleEndian(image.AsSpan(48));
        if (length != image.Length - HeaderBytes || length != machine.Nvram.Length) return false;
        if (!image.AsSpan(16, 32).SequenceEqual(Convert.FromHexString(machine.RomSha256))) return false;
        machine.LoadNvram(image.AsSpan(HeaderBytes));
        return true;
    }

    /// <summary>What an image's header says.</summary>
    public static BatteryImageInfo Inspect(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (image.Length < HeaderBytes || !image.AsSpan(0, 4).SequenceEqual(Magic))
            return new BatteryImageInfo(false, 0, null);
        long written = BinaryPrimitives.ReadInt64LittleEndian(image.AsSpan(8));
        return new BatteryImageInfo(true, BinaryPrimitives.ReadInt32LittleEndian(image.AsSpan(4)),
            written > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(written) : null);
    }

    /// <summary>
    /// Whether a battery may be written to <paramref name="path"/>: not where the file there was
    /// written by a newer build, which <paramref name="refusal"/> then says.
    /// </summary>
    public static bool MayOverwrite(string path, ref string? refusal)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            if (!File.Exists(path)) return true;
            var info = Inspect(File.ReadAllBytes(path));
            if (!info.IsNewerThanBuild) return true;
            refusal = $"{Path.GetFileName(path)} was saved by a newer build (format v{info.HeaderVersion}); this build knows v{FormatVersion}.";
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            refusal = $"{Path.GetFileName(path)} could not be read: {ex.Message}";
            return false;
        }
    }

    /// <summary>Loads the battery file at <paramref name="path"/> onto the machine; false where there is none it can take.</summary>
    public static bool Load(Machine machine, string path)
    {
        ArgumentNullException.ThrowIfNull(machine);
        try
        {
            return File.Exists(path) && Decode(File.ReadAllBytes(path), machine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Writes the machine's battery to <paramref name="path"/>, unless a newer build's battery is there.</summary>
    public static bool Save(Machine machine, string path)
    {
        string? refusal = null;
        if (Encode(machine) is not { } image || !MayOverwrite(path, ref refusal)) return false;
        AtomicFile.WriteAllBytes(path, image);
        return true;
    }
}
