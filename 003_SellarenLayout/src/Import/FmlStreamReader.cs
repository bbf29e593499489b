/*
 * Splits a byte array, from a given start, into consecutive records. Each record has an 8-byte
 * header holding its type and its total length, and ReadCore checks that length before handing the
 * record on. ReadRecordWith then parses the common block and the type block, using lookup tables
 * keyed by one-byte property numbers. Those tables tell ReadBlock how many bytes each value takes
 * and what object to store. Callers can extend the tables through the Read overloads, and ReadCore
 * copies the static tables before adding anything. A record that cannot be parsed becomes a fault
 * string plus scanned bitmaps rather than an exception; only a bad header length or trailing bytes
 * throw.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Sellaren.Layout.Import;

/// <summary>
/// Walks a layout stream's property records. Each one starts with its type and its length, then the
/// <c>$3D</c> marker and four further bytes; a stream is those records back to back, in order.
///
/// After the header a record holds two blocks: the properties any record may carry, then the
/// properties its type carries for itself. Each block is a run of property/value pairs closed by a
/// zero byte, and the tables below give the kind of value each property holds.
///
/// A record the tables can't read whole comes back with as much as was understood and the reason it
/// stopped, together with any bitmaps found in the rest of the record.
/// </summary>
public static class FmlStreamReader
{
    /// <summary>
    /// Each kind fixes how ReadBlock sizes and stores a value. U8 is one byte, U32 is four, and
    /// AnsiText is a 4-byte count then that many bytes. WideText is a 4-byte count then two bytes
    /// per unit. Font is a counted name plus ten bytes, and LampList is four bytes per lamp,
    /// counted by common property 56. Bitmap is sized by BmpLength. Block16, Block24, Block48 and
    /// Block1536 take the bytes their names give, and SelriDorCoin takes six.
    /// </summary>
    private enum Kind { U8, U32, AnsiText, WideText, Font, LampList, Bitmap, Block16, Block24, Block48, Block1536, SelriDorCoin }

    /// <summary>
    /// The disc reel's own properties: single fields, then four runs of 32 <c>u32</c> values
    /// starting at 19, 52, 86 and 118.
    /// </summary>
    private static Dictionary<int, Kind> DiscReelTable()
    {
        // The table is built by a method rather than an inline initializer so the four 32-entry
        // runs can be filled by a loop; the result is stored once as Specific[6].
        var t = new Dictionary<int, Kind>
        {
            [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.U32, [4] = Kind.U8, [5] = Kind.U32, [6] = Kind.U32,
            [7] = Kind.U32, [8] = Kind.U32, [10] = Kind.U32, [11] = Kind.U32, [12] = Kind.U32, [13] = Kind.U32,
            [14] = Kind.Bitmap, [15] = Kind.Bitmap, [16] = Kind.Bitmap, [17] = Kind.U32, [18] = Kind.U8,
            [51] = Kind.Bitmap, [84] = Kind.Bitmap, [85] = Kind.Bitmap, [150] = Kind.U32, [151] = Kind.U8,
            [152] = Kind.U32, [153] = Kind.U32, [154] = Kind.U8, [155] = Kind.U32,
        };
        // Each run covers its start plus 31 more. Start 19 gives 19 through 50, leaving 51 as the
        // bitmap set above; then come 52 through 83, bitmaps 84 and 85, 86 through 117, and 118
        // through 149. The single fields from 150 onwards therefore never collide with a run.
        foreach (int array in new[] { 19, 52, 86, 118 })
            for (int i = array; i < array + 32; i++) t[i] = Kind.U32;
        // The runs are added after the initializer; an index that appeared in both would end up as
        // U32, though none currently does.
        return t;
    }

    /// <summary>The record type codes a stream uses.</summary>
    public static class Types
    {
        /// <summary>
        /// These values are the same numbers used as keys in Specific, and every constant here has
        /// a table there. ReadCore compares the raw type read from the header against those keys
        /// and does not consult this class.
        /// </summary>
        public const int Panel = 1;
        public const int Reel = 3;
        public const int Lamp = 4;
        public const int Button = 5;
        public const int Alpha = 7;
        public const int BandReel = 8;
        public const int Label = 10;
        public const int Image = 11;
        public const int SevenSegment = 14;
        public const int Switch = 20;
        public const int VectorAlpha = 25;
        public const int Frame = 27;
        public const int Unknown37 = 37;
        /// <summary>
        /// Code 6 is the one type whose table comes from DiscReelTable rather than being written
        /// inline.
        /// </summary>
        public const int DiscReel = 6;
        public const int VideoMonitor = 15;
        public const int LightSource = 18;
        public const int DotAlpha = 19;
        public const int LedDotMatrix = 21;
        public const int RamDotMatrix = 16;
        public const int CharacterMatrix = 17;
        public const int ColourLed = 36;
        public const int IgtVfd = 32;
        public const int DotMatrix = 13;
        public const int MatrixAlpha = 26;
        public const int SevenSegmentBlock = 28;
        public const int RgbLed = 38;
        public const int SelriDorMonitor = 33;
    }

    /// <summary>Properties any record is known to carry, whatever its type.</summary>
    private static readonly Dictionary<int, Kind> Common = new()
    {
        [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.U32, [4] = Kind.U32, [5] = Kind.U32, [6] = Kind.U32,
        [7] = Kind.U8, [8] = Kind.U32, [9] = Kind.U8, [10] = Kind.U8, [11] = Kind.U8, [12] = Kind.U8,
        [21] = Kind.U8,
        [22] = Kind.U32,
        [23] = Kind.U8, [24] = Kind.U32, [25] = Kind.U8, [26] = Kind.U32,
        [28] = Kind.U32,
        [29] = Kind.U32,
        [30] = Kind.U32, [31] = Kind.U32, [32] = Kind.U32, [33] = Kind.U32, [34] = Kind.U32, [35] = Kind.U32,
        [36] = Kind.U32,
        [37] = Kind.U32, [38] = Kind.U32,
        [44] = Kind.U32,
        [45] = Kind.U32,
        [46] = Kind.U32,
        [47] = Kind.U32,
        [48] = Kind.U32,
        [49] = Kind.U32,
        [50] = Kind.U32,
        [51] = Kind.U32,
        [52] = Kind.U32,
        [53] = Kind.U32,
        [39] = Kind.Font, [40] = Kind.AnsiText, [41] = Kind.U8, [42] = Kind.U8, [43] = Kind.U32,
        [54] = Kind.Bitmap,
        [55] = Kind.U32,
        // The count of entries in the lamp lists at 57 and 58.
        [56] = Kind.U32,
        [57] = Kind.LampList, [58] = Kind.LampList, [59] = Kind.U32, [60] = Kind.U8,
        [62] = Kind.U8,
        [63] = Kind.WideText,
        [64] = Kind.U8,
        [72] = Kind.U32,
        [73] = Kind.U32,
        [74] = Kind.U32,
        [75] = Kind.U8,
        [76] = Kind.U8,
    };

    // Properties each record type carries for itself.
    private static readonly Dictionary<int, Dictionary<int, Kind>> Specific = new()
    {
        [1] = new() { [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.Bitmap, [4] = Kind.U32, [5] = Kind.U32,
            [6] = Kind.U8, [7] = Kind.U32, [8] = Kind.U8, [9] = Kind.U32, [10] = Kind.U32, [11] = Kind.U32,
            [12] = Kind.Bitmap, [13] = Kind.U8, [14] = Kind.U8, [15] = Kind.U8 },
        [3] = new() { [1] = Kind.U32, [3] = Kind.U32, [4] = Kind.U32, [6] = Kind.U8, [9] = Kind.U8, [10] = Kind.U32,
            [11] = Kind.U32, [14] = Kind.Bitmap, [15] = Kind.Bitmap, [17] = Kind.U32,
            [21] = Kind.U32, [23] = Kind.U32, [25] = Kind.Bitmap, [28] = Kind.Bitmap, [40] = Kind.Bitmap,
            [7] = Kind.U8, [37] = Kind.U32, [5] = Kind.U32, [8] = Kind.U32, [12] = Kind.U32, [13] = Kind.U32,
            [19] = Kind.U8, [22] = Kind.U8, [26] = Kind.U8, [27] = Kind.U32, [30] = Kind.U32, [31] = Kind.U32,
            [32] = Kind.U32, [33] = Kind.U8, [34] = Kind.U32, [35] = Kind.U32, [2] = Kind.U8, [16] = Kind.Bitmap,
            [18] = Kind.U8, [20] = Kind.U32, [24] = Kind.U8, [29] = Kind.U8, [36] = Kind.U32, [38] = Kind.U32,
            [39] = Kind.U32, [41] = Kind.U8, [42] = Kind.U8 },
        [4] = new()
        {
            [1] = Kind.Bitmap, [2] = Kind.Bitmap,
            [3] = Kind.Bitmap, [4] = Kind.U32, [5] = Kind.U32, [6] = Kind.U32, [7] = Kind.U8,
            [8] = Kind.U8, [9] = Kind.U8,
            [10] = Kind.U32, [11] = Kind.U32, [12] = Kind.U32,
            [17] = Kind.Bitmap, [18] = Kind.Bitmap,
            [23] = Kind.U8,
            [35] = Kind.U8,
            [42] = Kind.Block16, [92] = Kind.Block24, [93] = Kind.Block24,
            [13] = Kind.U32, [21] = Kind.U32, [22] = Kind.U32,
            [25] = Kind.Font, [26] = Kind.Font, [29] = Kind.Font,
            [38] = Kind.WideText, [39] = Kind.WideText, [40] = Kind.WideText,
            [14] = Kind.U32,
            [15] = Kind.Bitmap, [16] = Kind.Bitmap, [17] = Kind.Bitmap,
            [18] = Kind.Bitmap, [19] = Kind.Bitmap, [20] = Kind.Bitmap,
            [24] = Kind.U8,
            [27] = Kind.AnsiText, [28] = Kind.AnsiText,
            [30] = Kind.Font, [31] = Kind.AnsiText, [32] = Kind.AnsiText,
            [33] = Kind.U32, [34] = Kind.U32,
            [35] = Kind.U8, [36] = Kind.U8, [37] = Kind.U32,
            [41] = Kind.WideText,
            [43] = Kind.Block16, [44] = Kind.Block16, [45] = Kind.Block16, [46] = Kind.Block16,
            [47] = Kind.Block16, [48] = Kind.Block16, [49] = Kind.Block16,
            [50] = Kind.U32, [51] = Kind.U32, [52] = Kind.U32, [53] = Kind.U32,
            [54] = Kind.Bitmap, [55] = Kind.Bitmap, [56] = Kind.Bitmap, [57] = Kind.Bitmap,
            [58] = Kind.Bitmap, [59] = Kind.Bitmap, [60] = Kind.Bitmap, [61] = Kind.Bitmap,
            [62] = Kind.Block16, [63] = Kind.Block16, [64] = Kind.Block16, [65] = Kind.Block16,
            [66] = Kind.U32, [67] = Kind.U32, [68] = Kind.U32, [69] = Kind.U32,
            [70] = Kind.Bitmap, [71] = Kind.Bitmap, [72] = Kind.Bitmap, [73] = Kind.Bitmap,
            [74] = Kind.Bitmap, [75] = Kind.Bitmap, [76] = Kind.Bitmap, [77] = Kind.Bitmap,
            [78] = Kind.Font, [79] = Kind.Font, [80] = Kind.Font, [81] = Kind.Font,
            [82] = Kind.WideText, [83] = Kind.WideText, [84] = Kind.WideText, [85] = Kind.WideText,
            [86] = Kind.Block16, [87] = Kind.Block16, [88] = Kind.Block16, [89] = Kind.Block16,
            [90] = Kind.Bitmap, [91] = Kind.Block16,
            [94] = Kind.Block24, [95] = Kind.Block24, [96] = Kind.Block24,
            [97] = Kind.Block24, [98] = Kind.Block24, [99] = Kind.Block24,
            [100] = Kind.Block24, [101] = Kind.Block24, [102] = Kind.Block24,
            [103] = Kind.Block24, [104] = Kind.Block24,
            [105] = Kind.U8,
            [106] = Kind.U32, [107] = Kind.U32, [108] = Kind.U8,
        },
        [5] = new()
        {
            [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.U32, [4] = Kind.U8, [5] = Kind.Bitmap, [6] = Kind.Bitmap,
            [7] = Kind.Bitmap, [8] = Kind.U32, [11] = Kind.Bitmap,
            [9] = Kind.U8, [10] = Kind.U8, [12] = Kind.Bitmap, [13] = Kind.U32, [14] = Kind.U32, [15] = Kind.U8,
        },
        [7] = new() { [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.U32, [4] = Kind.Bitmap, [5] = Kind.U8 },
        [8] = new() { [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.U32, [4] = Kind.U32, [5] = Kind.U32, [6] = Kind.U8,
            [7] = Kind.Bitmap, [8] = Kind.Bitmap, [9] = Kind.Bitmap, [10] = Kind.U8, [11] = Kind.U8, [12] = Kind.U8,
            [13] = Kind.Bitmap, [14] = Kind.U32, [15] = Kind.U8, [16] = Kind.U8, [17] = Kind.U8, [18] = Kind.U8,
            [19] = Kind.U32, [20] = Kind.U32, [21] = Kind.U8, [22] = Kind.Bitmap, [23] = Kind.U8, [24] = Kind.U8,
            [25] = Kind.U32 },
        [11] = new()
        {
            [1] = Kind.U8, [2] = Kind.Bitmap, [3] = Kind.U32, [4] = Kind.U8, [5] = Kind.U32, [6] = Kind.U8,
            [7] = Kind.U32, [8] = Kind.U32,
        },
        [10] = new() { [1] = Kind.U32, [2] = Kind.U8 },
        [33] = new() { [1] = Kind.U8 },
        [14] = new() { [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.U32, [4] = Kind.U32, [5] = Kind.U32, [6] = Kind.U32, [7] = Kind.U32,
            [8] = Kind.U8, [9] = Kind.U8, [10] = Kind.U8, [11] = Kind.U8, [28] = Kind.U32, [29] = Kind.U8, [30] = Kind.U32,
            [31] = Kind.U32, [32] = Kind.U8, [33] = Kind.U8, [34] = Kind.U32, [36] = Kind.U8, [37] = Kind.U32, [38] = Kind.U8, [39] = Kind.U8 },
        [20] = new() { [1] = Kind.U8 },
        [25] = new() { [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.U32, [4] = Kind.U32, [5] = Kind.U8, [6] = Kind.U32,
            [7] = Kind.U32, [8] = Kind.U32, [9] = Kind.U32, [10] = Kind.U32, [11] = Kind.U32, [12] = Kind.U8,
            [13] = Kind.U32, [14] = Kind.U32, [15] = Kind.U8 },
        [27] = new() { [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.Bitmap, [4] = Kind.U32, [5] = Kind.U32,
            [6] = Kind.Block16, [7] = Kind.Block16, [8] = Kind.U32 },
        [37] = new() { [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.U32, [4] = Kind.U32, [5] = Kind.U32, [6] = Kind.U32, [7] = Kind.U32 },
        [6] = DiscReelTable(),
        [15] = new() { [1] = Kind.U8, [2] = Kind.U32, [3] = Kind.U32, [4] = Kind.U32, [5] = Kind.U32, [6] = Kind.U32 },
        [18] = new() { [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.U32, [4] = Kind.U32, [5] = Kind.U8, [6] = Kind.U8, [7] = Kind.U8 },
        [19] = new() { [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.U32, [4] = Kind.U32, [5] = Kind.U32, [6] = Kind.U32, [7] = Kind.U32, [8] = Kind.U32 },
        [21] = new() { [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.U32, [4] = Kind.U32, [5] = Kind.U32, [6] = Kind.U32, [7] = Kind.U32 },
        [16] = new() { [1] = Kind.U32, [2] = Kind.U8, [3] = Kind.U32, [4] = Kind.U32, [5] = Kind.U8, [6] = Kind.U32 },
        [17] = new() { [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.U32, [4] = Kind.U32 },
        [36] = new() { [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.U32, [4] = Kind.U32, [5] = Kind.U32 },
        [32] = new() { [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.U32, [4] = Kind.U32, [5] = Kind.U32 },
        [13] = new() { [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.U32, [4] = Kind.U32 },
        [26] = new() { [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.U32, [4] = Kind.U32, [5] = Kind.U32, [6] = Kind.U32, [7] = Kind.U32 },
        [28] = new()
        {
            [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.U32, [4] = Kind.U32, [5] = Kind.U32, [6] = Kind.U32, [7] = Kind.U32,
            [8] = Kind.U8, [9] = Kind.Block48,
            [10] = Kind.U8, [11] = Kind.Block48, [12] = Kind.U32, [13] = Kind.Block48, [14] = Kind.U32, [15] = Kind.U32,
            [16] = Kind.U8, [17] = Kind.Block48, [18] = Kind.U32, [19] = Kind.Block48,
            [20] = Kind.U32, [21] = Kind.U32, [22] = Kind.U32, [23] = Kind.U32, [24] = Kind.U32,
            [25] = Kind.U32, [26] = Kind.U32, [27] = Kind.Block1536, [28] = Kind.U32, [29] = Kind.Block48,
        },
        [38] = new()
        {
            [1] = Kind.U32, [2] = Kind.U32, [3] = Kind.U32, [4] = Kind.U32,
            [5] = Kind.U8, [6] = Kind.U8, [7] = Kind.U8, [8] = Kind.U8,
            [9] = Kind.U32, [10] = Kind.U32, [11] = Kind.U32, [12] = Kind.U32, [13] = Kind.U32,
            [14] = Kind.U32, [15] = Kind.U32,
        },
    };

    /// <summary>Every property record in a layout stream, in stream order.</summary>
    public static IReadOnlyList<FmlRecord> Read(byte[] data, int start) => ReadCore(data, start, null, null, null);

    /// <summary>
    /// Reads the records with extra <c>u32</c> properties added to the common table. Properties the
    /// built-in common table already holds keep their kind, and type-specific tables are not changed.
    /// </summary>
    public static IReadOnlyList<FmlRecord> Read(byte[] data, int start, IReadOnlyCollection<int>? extraCommonU32)
        => ReadCore(data, start, extraCommonU32, null, null);

    /// <summary>
    /// As the other overloads, also adding properties to the type tables: a code of 1 declares a
    /// <c>u8</c>, any other a <c>u32</c>. Properties a table already holds keep their kind.
    /// </summary>
    public static IReadOnlyList<FmlRecord> Read(
        byte[] data,
        int start,
        IReadOnlyCollection<int>? extraCommonU32,
        IReadOnlyCollection<int>? extraCommonU8,
        IReadOnlyDictionary<(int TypeCode, int Property), int>? extraSpecific)
        => ReadCore(data, start, extraCommonU32, extraCommonU8, extraSpecific);

    /// <summary>As the other overloads, adding packed <c>u8</c> declarations to the common table.</summary>
    public static IReadOnlyList<FmlRecord> Read(
        byte[] data,
        int start,
        IReadOnlyCollection<int>? extraCommonU32,
        IReadOnlyCollection<int>? extraCommonU8)
        => ReadCore(data, start, extraCommonU32, extraCommonU8, null);

    /// <summary>
    /// Builds the tables for this call, then walks the records from start. A record's own parse
    /// problems are reported inside the returned FmlRecord, and only header lengths and leftover
    /// bytes raise exceptions. When start equals data.Length the loop never runs and an empty list
    /// comes back.
    /// </summary>
    private static IReadOnlyList<FmlRecord> ReadCore(
        byte[] data,
        int start,
        IReadOnlyCollection<int>? extraCommonU32,
        IReadOnlyCollection<int>? extraCommonU8,
        IReadOnlyDictionary<(int TypeCode, int Property), int>? extraSpecific)
    {
        // The null check comes before anything else because every later step indexes into data.
        ArgumentNullException.ThrowIfNull(data);
        // Without extras, the shared static table is used directly. A copy is made only when there
        // is something to add, so a call can never alter Common for later calls.
        var common = Common;
        // Empty collections count as no extras, so passing them costs no copy.
        if ((extraCommonU32 is { Count: > 0 } || extraCommonU8 is { Count: > 0 }))
        {
            // TryAdd keeps the built-in kind of any property Common already holds. Because the U32
            // extras are added first, a property listed in both extra collections ends up as U32.
            common = new Dictionary<int, Kind>(Common);
            foreach (int property in extraCommonU32 ?? [])
                common.TryAdd(property, Kind.U32);
            foreach (int property in extraCommonU8 ?? [])
                common.TryAdd(property, Kind.U8);
        }
        // As with the common table, the static Specific dictionary is shared unless type extras
        // are supplied.
        var specific = Specific;
        if (extraSpecific is { Count: > 0 })
        {
            // Each inner table is copied as well as the outer one, because TryAdd on an inner
            // table would otherwise write into the static Specific data.
            specific = Specific.ToDictionary(kv => kv.Key, kv => new Dictionary<int, Kind>(kv.Value));
            // Each key pairs a record type with a property number, and the value is a code whose
            // only distinguished value is 1.
            foreach (var ((typeCode, property), code) in extraSpecific)
            {
                // A type code with no table gets an empty one here. An extra declaration therefore
                // lets a type that ReadRecordWith would otherwise refuse be read, with only the
                // declared properties.
                if (!specific.TryGetValue(typeCode, out var table))
                    specific[typeCode] = table = [];
                // For example, code 1 maps to U8, while codes 0, 2 or 4 all map to U32.
                table.TryAdd(property, code == 1 ? Kind.U8 : Kind.U32);
            }
        }
        // Records are collected in stream order; nothing is sorted or grouped by type.
        var records = new List<FmlRecord>();
        int offset = start;
        // Eight bytes are needed to read the type and length. Once fewer remain, the loop ends and
        // the leftover is judged below.
        while (offset + 8 <= data.Length)
        {
            // Both header fields are signed little-endian 32-bit values. The type is not checked
            // here; an unknown type surfaces later as a record fault.
            int type = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset));
            int length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset + 4));
            // The length includes the header, and 13 is the least a record can be: 8 header bytes,
            // the marker byte and the four bytes after it. Comparing against data.Length - offset
            // rather than offset + length keeps a huge length from overflowing.
            if (length < 13 || length > data.Length - offset)
                throw new InvalidDataException(
                    $"Layout record at {offset:X} (type {type}) has impossible length {length}.");
            // The same common and specific tables serve every record of this call.
            records.Add(ReadRecord(data, offset, type, length, common, specific));
            // Records sit back to back, so the next header starts exactly length bytes later,
            // whatever the record's parse found.
            offset += length;
        }
        // Only a tail of 1 to 7 bytes can reach this point after the loop. For example, with
        // data.Length 100 and offset stopping at 96, the 4 remaining bytes are reported as stray.
        if (offset != data.Length)
            throw new InvalidDataException(
                $"The layout stream has {data.Length - offset} stray bytes at its end.");
        return records;
    }

    /// <summary>
    /// Parses one record and, for records carrying common property 25, may try a second
    /// interpretation of that property. Which reading wins is decided by whether it leaves nothing
    /// unparsed.
    /// </summary>
    private static FmlRecord ReadRecord(
        byte[] data,
        int offset,
        int type,
        int length,
        IReadOnlyDictionary<int, Kind> commonTable,
        IReadOnlyDictionary<int, Dictionary<int, Kind>> specificTables)
    {
        // The first pass uses the tables as given, where property 25 is a U8 unless a caller's
        // extras say otherwise; an existing built-in kind cannot be replaced.
        var first = ReadRecordWith(data, offset, type, length, commonTable, specificTables);
        // A record that stops short while carrying common property 25 is read again with that
        // property taken as a coin datum; the second reading is kept only if it reads the whole record.
        if (first.Unparsed is not null && first.Common.ContainsKey(25))
        {
            // Only property 25's kind changes. The table is copied so neither the caller's table
            // nor the static one is touched.
            var alternate = ReadRecordWith(
                data, offset, type, length,
                new Dictionary<int, Kind>(commonTable) { [25] = Kind.SelriDorCoin }, specificTables);
            // If the alternate pass also fails, the first reading is returned with its own fault,
            // not the alternate's.
            if (alternate.Unparsed is null)
                return alternate;
        }
        return first;
    }

    /// <summary>
    /// Parses a record's header marker, common block and type block in that order. It fills fresh
    /// dictionaries and returns an FmlRecord whose last argument is null on success and a reason
    /// otherwise.
    /// </summary>
    private static FmlRecord ReadRecordWith(
        byte[] data,
        int offset,
        int type,
        int length,
        IReadOnlyDictionary<int, Kind> commonTable,
        IReadOnlyDictionary<int, Dictionary<int, Kind>> specificTables)
    {
        // end is exclusive. Every value ReadBlock accepts must lie before it.
        int end = offset + length;
        // Both dictionaries are new for each pass, so a failed first pass in ReadRecord leaves
        // nothing behind in the second.
        var common = new Dictionary<int, object>();
        var specific = new Dictionary<int, object>();
        // Skips the 8 header bytes; ReadCore has already read them as type and length.
        int p = offset + 8;

        // The length of at least 13 checked by ReadCore guarantees this byte lies inside the
        // record. A missing marker returns empty dictionaries with no bitmap scan.
        if (data[p] != 0x3D)
            return new(type, offset, length, common, specific, $"no $3D marker at {p:X}");
        // The block starts five bytes past the marker: the marker and the four bytes after it are
        // skipped and not stored anywhere.
        var (afterCommon, fault) = ReadBlock(data, p + 5, end, commonTable, common, isCommon: true);

        // The type's own block follows the common one and has to end exactly where the record does.
        // A type with no table is refused.
        int afterType = afterCommon;
        // The type block is read only when the common block closed cleanly on its zero byte, since
        // otherwise its start is unknown.
        if (fault is null)
        {
            // Table lookup is by the raw type from the header, so any type code present as a key
            // is accepted.
            if (specificTables.TryGetValue(type, out var table))
            {
                (afterType, fault) = ReadBlock(data, afterCommon, end, table, specific, isCommon: false);
                // Trailing bytes after the type block's zero byte count as a fault, so a record
                // only parses fully when both blocks use up exactly length bytes.
                if (fault is null && afterType != end)
                    fault = $"{end - afterType} bytes after the type block";
            }
            else
                fault = $"type {type} is not in the tables";
        }

        // Whatever the two tables couldn't read still holds its images, and a bitmap is found by
        // what it is rather than by a property number.
        if (fault is not null)
            ScanBitmaps(data, afterType, end, specific);

        // On failure, specific may mix values the type block did read with bitmaps found by the
        // scan. The scan uses TryAdd, so values already read are kept.
        return new(type, offset, length, common, specific, fault);
    }

    /// <summary>
    /// Reads one block: a run of <c>&lt;property&gt;&lt;value&gt;</c> pairs that closes on a zero
    /// byte, returning where it stopped and the reason if it stopped before the closing.
    /// </summary>
    private static (int Continue, string? Fault) ReadBlock(
        byte[] data, int p, int end, IReadOnlyDictionary<int, Kind> table, Dictionary<int, object> into, bool isCommon)
    {
        // The lamp count is local to one block and is set only from common property 56. A lamp
        // list read before 56 appears, or any lamp list in a type block, has a count of 0 and
        // takes no bytes.
        int lampCount = 0;
        // Reaching end without a zero byte falls through to the final return, which reports the
        // missing end marker.
        while (p < end)
        {
            // A property number is one byte, so tables can only ever be looked up with values 1
            // through 255.
            int property = data[p];
            // Zero closes the block, and the returned position is just past it, where the next
            // block begins.
            if (property == 0)
                return (p + 1, null);
            // The position returned still points at the unknown property byte, so a later bitmap
            // scan starts from there.
            if (!table.TryGetValue(property, out var kind))
                return (p, $"property ${property:X2} ({(isCommon ? "common" : "type block")}) at {p:X} is not in the tables");
            p++;
            switch (kind)
            {
                case Kind.U8:
                    if (p >= end)
                        return (end, $"property ${property:X2} runs past the record");
                    // Every integer value is stored boxed as a long, whether it came from one byte
                    // or four.
                    into[property] = (long)data[p];
                    p++;
                    break;
                case Kind.U32:
                    if ((long)p + 4 > end)
                        return (end, $"property ${property:X2} runs past the record");
                    // The read is signed, so bytes FF FF FF FF are stored as -1, not 4294967295.
                    into[property] = (long)BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(p));
                    // The count is kept as the same signed value, so a negative count makes a
                    // later lamp list fail its bounds check.
                    if (property == 56 && isCommon)
                        lampCount = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(p));
                    p += 4;
                    break;
                case Kind.AnsiText:
                {
                    // A prefix that would not fit is turned into -1, so the one check below covers
                    // both a short prefix and a negative or overlong count. The long arithmetic
                    // keeps p + 4 + length from overflowing.
                    int length = (long)p + 4 <= end ? BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(p)) : -1;
                    if (length < 0 || (long)p + 4 + length > end)
                        return (end, $"property ${property:X2} runs past the record");
                    // The count is in bytes, so a count of 5 takes 9 bytes in all.
                    into[property] = GamFile.Latin1(data.AsSpan(p + 4, length));
                    p += 4 + length;
                    break;
                }
                case Kind.WideText:
                {
                    // Here the count is in 16-bit units, decoded as little-endian UTF-16.
                    int length = (long)p + 4 <= end ? BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(p)) : -1;
                    // The bytes needed are twice the count, computed in long so a large count
                    // cannot wrap.
                    if (length < 0 || (long)p + 4 + 2L * length > end)
                        return (end, $"property ${property:X2} runs past the record");
                    // For example, a count of 3 reads 6 bytes of text, and p then moves on by 10.
                    into[property] = Encoding.Unicode.GetString(data, p + 4, 2 * length);
                    p += 4 + 2 * length;
                    break;
                }
                case Kind.Font:
                {
                    // A length-prefixed name, then a size, a skipped byte, a colour and a final byte.
                    int length = (long)p + 4 <= end ? BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(p)) : -1;
                    // The ten bytes after the name are a 4-byte size, one skipped byte, a 4-byte
                    // colour and one final byte. For example, a 5-byte name moves p on by 4 + 5 +
                    // 10 = 19.
                    if (length < 0 || (long)p + 4 + length + 10 > end)
                        return (end, $"property ${property:X2} runs past the record");
                    // The name starts right after its count; q then marks the first of the ten
                    // fixed bytes.
                    string name = GamFile.Latin1(data.AsSpan(p + 4, length));
                    int q = p + 4 + length;
                    // The size is read as signed and the colour, at q + 5 past the skipped byte,
                    // as unsigned.
                    into[property] = new FmlFont(
                        name,
                        BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(q)),
                        BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(q + 5)),
                        data[q + 9]);
                    p = q + 10;
                    break;
                }
                case Kind.LampList:
                {
                    // For example, with property 56 equal to 3, each of 57 and 58 takes 12 bytes
                    // and yields three signed integers.
                    if (lampCount < 0 || p + 4L * lampCount > end)
                        return (end, $"property ${property:X2} runs past the record");
                    var lamps = new int[lampCount];
                    for (int i = 0; i < lamps.Length; i++)
                        lamps[i] = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(p + 4 * i));
                    into[property] = lamps;
                    p += 4 * lamps.Length;
                    break;
                }
                case Kind.Bitmap:
                {
                    // BmpLength.At is expected to size the bitmap starting at p; a negative
                    // result, or one that would cross end, is refused.
                    int length = BmpLength.At(data, p);
                    // The returned position is p - 1, the property byte itself. A scan from there
                    // finds the bitmap with its property number as the byte before it, which is
                    // what ScanBitmaps files it under.
                    if (length < 0 || p + length > end)
                        return (p - 1, $"property ${property:X2} at {p - 1:X} should be a bitmap and is not");
                    // The stored value records the bitmap's offset and length within data rather
                    // than a copy of its bytes.
                    into[property] = new FmlImage(p, length);
                    p += length;
                    break;
                }
                // One byte kept, six taken.
                case Kind.SelriDorCoin:
                {
                    into[property] = (long)data[p];
                    p += 6;
                    break;
                }
                case Kind.Block16:
                case Kind.Block24:
                case Kind.Block48:
                case Kind.Block1536:
                {
                    // Any kind reaching this switch other than the first three is Block1536.
                    int size = kind switch
                    {
                        Kind.Block16 => 16, Kind.Block24 => 24, Kind.Block48 => 48, _ => 1536
                    };
                    if (p + size > end)
                        return (end, $"property ${property:X2} runs past the record");
                    // Unlike bitmaps, fixed blocks are copied out of data into their own arrays.
                    into[property] = data.AsSpan(p, size).ToArray();
                    p += size;
                    break;
                }
            }
            // The coin datum is read before any bounds check. A value that crosses
            // the record's end is read from the bytes beyond it and refused here.
            if (p > end)
                return (end, $"property ${property:X2} runs past the record");
        }
        // Only a block that runs out at end without its zero byte gets here. The position returned
        // is end, so no bitmap scan follows.
        return (p, "the block has no end marker");
    }

    /// <summary>
    /// Finds every bitmap in a region: a byte <c>$42</c> that starts a bitmap of known length still
    /// inside the record, filed under the byte before it and stepped past.
    /// </summary>
    private static void ScanBitmaps(byte[] data, int p, int end, Dictionary<int, object> into)
    {
        // Positions within the last 30 bytes before end are never tried as a bitmap start.
        while (p < end - 30)
        {
            // Only a $42 byte is passed to BmpLength, and any other byte counts as no bitmap.
            int bitmapLength = data[p] == 0x42 ? BmpLength.At(data, p) : -1;
            // The bitmap must lie wholly inside the record and must have a byte before it to file
            // it under.
            if (bitmapLength > 0 && p + bitmapLength <= end && p > 0)
            {
                // TryAdd keeps a value the type block already read under that number. If two
                // scanned bitmaps follow the same byte value, the first one found stays.
                into.TryAdd(data[p - 1], new FmlImage(p, bitmapLength));
                // Stepping past the whole bitmap stops a $42 inside its pixel data from being
                // taken as another bitmap.
                p += bitmapLength;
            }
            else
                p++;
        }
    }
}
