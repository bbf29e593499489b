// Reads the components out of a Delphi form stream, the `TPF0` blob a `.dfm` form
// compiles to. Each property value starts with a tag byte:
//
//     0x00 -> NULL        0x01 -> list          0x02 -> Int8          0x03 -> Int16
//     0x04 -> Int32       0x05 -> (extended, read and discarded, 10 bytes)
//     0x06 -> ShortString 0x07 -> Ident         0x08 -> FALSE         0x09 -> TRUE
//     0x0A -> binary      0x0B -> ShortString list  0x0C -> String  0x0D -> NIL
//     0x0E -> collection  0x0F -> single        0x10 -> double      0x11 -> double
//     0x12 -> wide string 0x13 -> Int64         0x14 -> UTF-8 string

using System.Buffers.Binary;
using System.Text;

namespace Sellaren.Layout.Import.Dfm;

/// <summary>Reads <c>TPF0</c> form streams into <see cref="DfmComponent"/>trees.</summary>
public sealed class DfmReader
{
    private readonly byte[] _data;
    private int _p;

    private DfmReader(byte[] data, int position) { _data = data; _p = position; }

    /// <summary>
    /// Reads the form the stream carries. The stream may be preceded by anything, so it is
    /// found by scanning for the magic.
    /// </summary>
    public static DfmComponent ReadForm(byte[] data, int start = 0)
    {
        ArgumentNullException.ThrowIfNull(data);

        // The match is relative to start, so the absolute offset is start + at. Reading begins
        // just past the four magic bytes.
        var at = data.AsSpan(start).IndexOf("TPF0"u8);
        if (at < 0) throw new InvalidDataException("No TPF0 form stream found.");

        var reader = new DfmReader(data, start + at + 4);
        return reader.Component();
    }

    /// <summary>
    /// One component is an optional flags byte, the class name and the component name. Properties
    /// follow up to a zero byte, then children up to a zero byte.
    /// </summary>
    private DfmComponent Component()
    {
        var head = Peek();
        // A first byte whose top nibble is 0xF is a flags byte, not the length of the class name.
        if ((head & 0xF0) == ObjectFlags.Prefix)
        {
            _p++;
            if ((head & ObjectFlags.InhertedOrChildPos) != 0) Value(); // the position value the flag announces
        }

        var className = ShortString();
        var name = ShortString();

        var properties = new List<KeyValuePair<string, object?>>();
        while (Peek() != 0) { var k = ShortString(); properties.Add(new(k, Value())); }
        _p++; // the empty key that closes the property list

        var children = new List<DfmComponent>();
        while (Peek() != 0) children.Add(Component());
        _p++; // the empty key that ends this component's children

        return new DfmComponent(className, name, properties, children);
    }

    /// <summary>
    /// Every integer width comes back as long and every float width as double, so callers test one
    /// type per kind.
    /// </summary>
    private object? Value()
    {
        var tag = Byte();
        switch (tag)
        {
            case 0: return null;
            case 13: return null;
            case 1:
                var set = new List<object?>();
                while (Peek() != 0) set.Add(Value());
                _p++;
                return set;
            // The byte is sign-extended, so 0xFF reads as -1.
            case 2: return (long)unchecked((sbyte)Byte());
            case 3: return (long)BinaryPrimitives.ReadInt16LittleEndian(Take(2));
            case 4: return (long)BinaryPrimitives.ReadInt32LittleEndian(Take(4));
            case 5: Take(10); return 0d;
            case 6: return ShortString();
            case 7: return new DfmIdent(ShortString());
            case 8: return false;
            case 9: return true;
            // The span points into the stream buffer, so it is copied. A length above int.MaxValue
            // throws OverflowException, not InvalidDataException.
            case 10: return Take(checked((int)BinaryPrimitives.ReadUInt32LittleEndian(Take(4)))).ToArray();
            case 11:
                var list = new List<string>();
                // A zero length byte, read as an empty string, ends the list.
                while (true) { var s = ShortString(); if (s.Length == 0) return list.ToArray(); list.Add(s); }
            case 12: return Latin1(checked((int)BinaryPrimitives.ReadUInt32LittleEndian(Take(4))));
            case 14:
                var items = new List<object?>();
                while (Peek() != 0)
                {
                    // An item may open with an integer index value, which is read and dropped.
                    if (Peek() is 2 or 3 or 4) Value();
                    Byte(); // the list-begin tag that opens the item's properties
                    var item = new List<KeyValuePair<string, object?>>();
                    while (Peek() != 0) { var k = ShortString(); item.Add(new(k, Value())); }
                    _p++;
                    items.Add(item);
                }
                _p++;
                return items;
            case 15: return (double)BinaryPrimitives.ReadSingleLittleEndian(Take(4));
            case 16: case 17: return BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
            // The length counts UTF-16 code units, so a length of 3 means 6 bytes.
            case 18: return Encoding.Unicode.GetString(Take(checked(2 * (int)BinaryPrimitives.ReadUInt32LittleEndian(Take(4)))));
            case 19: return BinaryPrimitives.ReadInt64LittleEndian(Take(8));
            case 20: return Encoding.UTF8.GetString(Take(checked((int)BinaryPrimitives.ReadUInt32LittleEndian(Take(4)))));
            // The tag is already consumed, so _p - 1 is its offset.
            default: throw new InvalidDataException($"Unknown form stream value type {tag} at {_p - 1:X}.");
        }
    }

    private string ShortString() { var n = Byte(); return Latin1(n); }

    private string Latin1(int n) => Encoding.Latin1.GetString(Take(n));

    /// <summary>
    /// Throwing at the end makes every loop waiting for a zero terminator fail on truncated input.
    /// </summary>
    private byte Peek() { if (_p >= _data.Length) throw new InvalidDataException("The form stream ends mid-component."); return _data[_p]; }

    private byte Byte() { var b = Peek(); _p++; return b; }

    private ReadOnlySpan<byte> Take(int n)
    {
        if (n < 0 || _p + n > _data.Length) throw new InvalidDataException($"The form stream ends inside a {n}-byte value at {_p:X}.");
        var s = _data.AsSpan(_p, n); _p += n; return s;
    }

    private static class ObjectFlags { public const int Prefix = 0xF0, InhertedOrChildPos = 2; }
}
