using System.Globalization;
using System.Security.Cryptography;

namespace Sellaren.Core.Boards.Pluto6.Memory;

/// <summary>
/// A Pluto 6 program image read from Motorola S-records: the bytes its data records lay down,
/// from the lowest address written to the highest, with the gaps between them left erased
/// (<c>0xFF</c>).
/// </summary>
public sealed class S19Image
{
    /// <summary>The widest span an image may cover: more than any board maps.</summary>
    private const long MaxSpan = 64L * 1024 * 1024;

    private S19Image(uint baseAddress, byte[] data, uint? entryPoint, string header)
    {
        BaseAddress = baseAddress;
        Data = data;
        EntryPoint = entryPoint;
        Header = header;
        Sha256 = Convert.ToHexStringLower(SHA256.HashData(data));
    }

    /// <summary>The address the first byte of <see cref="Data"/> loads at.</summary>
    public uint BaseAddress { get; }

    /// <summary>The image as it lies in memory from <see cref="BaseAddress"/>.</summary>
    public byte[] Data { get; }

    /// <summary>The start address the termination record gives, where it gives one.</summary>
    public uint? EntryPoint { get; }

    /// <summary>The header record's text; empty without one.</summary>
    public string Header { get; }

    /// <summary>
    /// Lowercase hex SHA-256 of <see cref="Data"/>: the key programs are filed under. Two files
    /// that lay down the same memory share it, however their records are cut.
    /// </summary>
    public string Sha256 { get; }

    /// <summary>The byte at <paramref name="address"/>, or erased (<c>0xFF</c>) outside the image.</summary>
    public byte ReadByte(uint address)
    {
        var offset = (long)address - BaseAddress;
        return offset >= 0 && offset < Data.Length ? Data[offset] : (byte)0xFF;
    }

    /// <summary>Reads and parses an S-record file.</summary>
    /// <exception cref="InvalidDataException">The file is not a well-formed S-record image.</exception>
    public static S19Image Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return Parse(File.ReadLines(path));
    }

    /// <summary>Parses S-record lines. Blank lines are skipped.</summary>
    /// <exception cref="InvalidDataException">
    /// A line that is no S-record, a length or checksum that does not add up, a record count that
    /// disagrees with the data records, or no data at all.
    /// </exception>
    public static S19Image Parse(IEnumerable<string> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        var chunks = new List<(uint Address, byte[] Bytes)>();
        uint? entry = null;
        var header = string.Empty;
        var lineNumber = 0;
        foreach (var raw in records)
        {
            lineNumber++;
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            var (type, address, payload) = Decode(line, lineNumber);
            switch (type)
            {
                case '0':
                    header = new string(payload.Select(b => b is >= 32 and < 127 ? (char)b : ' ').ToArray()).TrimEnd();
                    break;
                case '1' or '2' or '3':
                    if (payload.Length > 0)
                    {
                        chunks.Add((address, payload));
                    }
                    break;
                case '5' or '6':
                    if (address != (uint)chunks.Count)
                    {
                        throw new InvalidDataException(
                            $"Line {lineNumber}: the count record says {address} data records, but {chunks.Count} came before it.");
                    }
                    break;
                case '7' or '8' or '9':
                    entry = address;
                    break;
            }
        }

        if (chunks.Count == 0)
        {
            throw new InvalidDataException("The S-record image holds no data records.");
        }

        var low = chunks.Min(chunk => chunk.Address);
        var high = chunks.Max(chunk => chunk.Address + chunk.Bytes.Length);
        if (high - low > MaxSpan)
        {
            throw new InvalidDataException(
                $"The S-record image spans {high - low:N0} bytes, more than any board maps.");
        }

        var data = new byte[high - low];
        Array.Fill(data, (byte)0xFF);
        foreach (var (address, bytes) in chunks)
        {
            bytes.CopyTo(data, address - low);
        }

        return new S19Image(low, data, entry, header);
    }

    /// <summary>One record's type, address and payload, its length and checksum checked.</summary>
    private static (char Type, uint Address, byte[] Payload) Decode(string line, int lineNumber)
    {
        if (line.Length < 4 || line[0] is not ('S' or 's'))
        {
            throw new InvalidDataException($"Line {lineNumber} is not an S-record.");
        }

        var type = line[1];
        var addressBytes = type switch
        {
            '0' or '1' or '5' or '9' => 2,
            '2' or '6' or '8' => 3,
            '3' or '7' => 4,
            _ => throw new InvalidDataException($"Line {lineNumber} has an unknown record type S{type}."),
        };

        var count = HexByte(line, 2, lineNumber);
        if (line.Length != 4 + count * 2)
        {
            throw new InvalidDataException(
                $"Line {lineNumber} says it carries {count} bytes but carries {(line.Length - 4) / 2.0:0.#}.");
        }
        if (count < addressBytes + 1)
        {
            throw new InvalidDataException($"Line {lineNumber} is too short for its address.");
        }

        var bytes = new byte[count];
        int sum = count;
        for (var index = 0; index < count; index++)
        {
            bytes[index] = HexByte(line, 4 + index * 2, lineNumber);
            sum += bytes[index];
        }
        if ((sum & 0xFF) != 0xFF)
        {
            throw new InvalidDataException(
                $"Line {lineNumber} fails its checksum: {bytes[^1]:X2} given, {(byte)~(sum - bytes[^1]):X2} expected.");
        }

        uint address = 0;
        for (var index = 0; index < addressBytes; index++)
        {
            address = (address << 8) | bytes[index];
        }

        return (type, address, bytes[addressBytes..^1]);
    }

    private static byte HexByte(string line, int at, int lineNumber)
        => byte.TryParse(line.AsSpan(at, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new InvalidDataException($"Line {lineNumber} holds '{line.Substring(at, 2)}', which is not hex.");
}
