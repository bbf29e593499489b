using System.Buffers.Binary;
using System.Text;

namespace Sellaren.Layout.Boards.Scorpion5;

/// <summary>
/// Lifts a Scorpion 5 program's switch-name table from its ROM.
/// </summary>
public static class Scorpion5SwitchTable
{
    /// <summary>First cabinet switch number.</summary>
    public const int CabinetSwitchBase = 96;

    /// <summary>
    /// The switch names that count as closed doors.
    /// </summary>
    public static readonly IReadOnlyList<string> ClosedDoorNames =
        ["CSHDOR", "GRNBUT", "SERDOR", "DORLOK", "DOORLK", "LOCK", "FRAME", "DORLK", "TOPDR", "CSHBX",
         "TOPDOR", "BOTDOR", "MAIN LOCK", "MAIN DOOR", "CASHBOX"];

    /// <summary>
    /// Names that anchor a switch table, tried in order.
    /// </summary>
    private static readonly string[] TableAnchors = ["SERDOR", "DORLK", "TOPDOR"];

    /// <summary>
    /// The program's switches: the first table an anchor name finds, else its
    /// input table, else its descriptor calls.
    /// </summary>
    public static IReadOnlyList<(string Name, int Switch)> Read(ReadOnlySpan<byte> image)
    {
        // Anchors are tried in order, so an earlier anchor's table wins even if a later one's is
        // longer.
        foreach (var anchor in TableAnchors)
        {
            var table = ReadTable(image, anchor);
            if (table is not null)
            {
                return table;
            }
        }

        return ReadInputTable(image) ?? ReadDescriptorCalls(image);
    }

    /// <summary>Whether the program carries an input table (see <see cref="Read(ReadOnlySpan{byte})"/>).</summary>
    public static bool HasInputTable(ReadOnlySpan<byte> image)
        => ReadInputTable(image) is not null;

    /// <summary>
    /// The input table that names "MAIN DOOR": a run of 12-byte entries, each
    /// an input number followed by a pointer to the input's name, read as the
    /// longest run found. Inputs are mapped onto switches, with the cabinet's
    /// five inputs landing at <see cref="CabinetSwitchBase"/>.
    /// </summary>
    private static List<(string Name, int Switch)>? ReadInputTable(ReadOnlySpan<byte> image)
    {
        List<(string Name, uint Input)>? best = null;
        // The trailing zero makes only the whole name match, not a longer name that starts with
        // it.
        var target = Encoding.ASCII.GetBytes("MAIN DOOR\0");
        for (var start = 0; ;)
        {
            var hit = image[start..].IndexOf(target);
            if (hit < 0)
            {
                break;
            }

            var at = start + hit;
            start = at + 1;
            // The name pointer sits 8 bytes into a 12-byte entry, after the input number.
            for (var entry = 8; entry + 4 <= image.Length; entry += 2)
            {
                if ((int)BinaryPrimitives.ReadUInt32BigEndian(image[entry..]) != at)
                {
                    continue;
                }

                // Back to the first entry of the run: every entry before it
                // points at a name as well.
                var first = entry - 8;
                while (first >= InputStride && LongName(image, first - InputStride + 8) is not null)
                {
                    first -= InputStride;
                }

                var list = new List<(string Name, uint Input)>();
                // The run ends at the first entry whose pointer does not reach a name of up to 10
                // printable characters.
                for (var at2 = first;
                     at2 + InputStride <= image.Length && LongName(image, at2 + 8) is { } name;
                     at2 += InputStride)
                {
                    list.Add((name, BinaryPrimitives.ReadUInt32BigEndian(image[at2..])));
                }

                // Between runs of equal length, the first one found is kept.
                if (best is null || list.Count > best.Count)
                {
                    best = list;
                }
            }
        }

        if (best is null)
        {
            return null;
        }

        // 'MAIN LOCK' may be named only through the lock prompt's code.
        if (!best.Exists(e => e.Name == "MAIN LOCK") && LockPromptInput(image) is { } main)
        {
            best.Add(("MAIN LOCK", main));
        }

        // The cabinet's run of five inputs starts at the lowest cabinet input
        // in 40..64, rounded down to a multiple of five.
        var inputs = best.Where(e => e.Name is "REFILL" or "MAIN LOCK" or "MAIN DOOR" or "CASHBOX")
            .Select(e => e.Input).Where(i => i is >= 40 and < 65).ToArray();
        // Cabinet inputs 47 and 52 give 45, so inputs 45 to 49 map to switches 96 to 100. With
        // none, uint.MaxValue puts no input in the cabinet run.
        var cabinet = inputs.Length == 0 ? uint.MaxValue : inputs.Min() / 5 * 5;
        return best.Select(e => (e.Name, InputSwitch(e.Input, cabinet))).ToList();
    }

    /// <summary>An input number's switch: the cabinet's run lands at 96..100, inputs below 40 at bank*8+bit, any other at -1.</summary>
    private static int InputSwitch(uint input, uint cabinet)
        => input >= cabinet && input < cabinet + 5
            ? CabinetSwitchBase + (int)(input - cabinet)
            : input < 40 ? (int)(input / 5 * 8 + input % 5) : -1;

    /// <summary>
    /// The input the code showing the "LOCK THE DOOR!" prompt tests, read from
    /// the byte that code addresses.
    /// </summary>
    private static uint? LockPromptInput(ReadOnlySpan<byte> image)
    {
        var at = image.IndexOf("LOCK THE DOOR!"u8);
        if (at < 0)
        {
            return null;
        }

        // The pushed address may point at the prompt or at the byte just before it.
        for (var refresh = Math.Max(0, at - 1); refresh <= at; refresh++)
        {
            // Starts at 20 because the checks reach back to access - 20.
            for (var access = 20; access + 6 <= image.Length; access += 2)
            {
                if (image[access] is 0x2F && image[access + 1] is 0x3C &&
                    (int)BinaryPrimitives.ReadUInt32BigEndian(image[(access + 2)..]) == refresh &&
                    image[access - 20] is 0x10 && image[access - 19] is 0x39 &&
                    image[access - 14] is 0x2F && image[access - 13] is 0x00 &&
                    image[access - 12] is 0x4E && image[access - 11] is 0xB9 &&
                    image[access - 4] is 0x4A && image[access - 3] is 0x00 && image[access - 2] is 0x66)
                {
                    // The longword after the 0x10 0x39 bytes addresses a byte in the image, and
                    // that byte's value is the input number.
                    var word = BinaryPrimitives.ReadUInt32BigEndian(image[(access - 18)..]);
                    return word < (uint)image.Length ? image[(int)word] : null;
                }
            }
        }

        return null;
    }

    private static string? LongName(ReadOnlySpan<byte> image, int entry)
    {
        var address = BinaryPrimitives.ReadUInt32BigEndian(image[entry..]);
        if (address >= image.Length)
        {
            return null;
        }

        var at = (int)address;
        var length = 0;
        while (at + length < image.Length && image[at + length] != 0)
        {
            var c = image[at + length];
            // Only printable ASCII is accepted, and a name longer than 10 characters rejects the
            // entry.
            if (c is < 32 or > 126 || ++length > 10)
            {
                return null;
            }
        }

        // A name needs at least one character and a terminating zero inside the image.
        return length == 0 || at + length >= image.Length
            ? null
            : Encoding.ASCII.GetString(image.Slice(at, length)).Trim();
    }

    /// <summary>The switches of the table that names <paramref name="tableName"/>; descriptor calls only when the name has no table at all.</summary>
    public static IReadOnlyList<(string Name, int Switch)> Read(ReadOnlySpan<byte> image, string tableName)
        => ReadTable(image, tableName) ?? ReadDescriptorCalls(image);

    private static List<(string Name, int Switch)>? ReadTable(ReadOnlySpan<byte> image, string tableName)
    {
        ArgumentNullException.ThrowIfNull(tableName);
        List<(string Name, int Switch)>? best = null;
        var target = Encoding.ASCII.GetBytes(tableName + "\0");
        for (var start = 0; ;)
        {
            var hit = image[start..].IndexOf(target);
            if (hit < 0)
            {
                break;
            }

            var at = start + hit;
            start = at + 1;
            // Every even offset pointing at the name may be an entry of a
            // table; the longest table walked from one wins.
            for (var entry = 0; entry + PairStride <= image.Length; entry += 2)
            {
                if ((int)BinaryPrimitives.ReadUInt32BigEndian(image[entry..]) != at)
                {
                    continue;
                }

                var walked = Walk(image, entry);
                if (best is null || walked.Count > best.Count)
                {
                    best = walked;
                }
            }
        }

        return best;
    }

    private static List<(string Name, int Switch)> Walk(ReadOnlySpan<byte> image, int entry)
    {
        var first = entry;
        // Walks back while the entry before also names something, so a hit in mid-table still
        // reads the whole table.
        while (first >= PairStride && Name(image, first - PairStride) is not null)
        {
            first -= PairStride;
        }

        var list = new List<(string Name, int Switch)>();
        for (var at = first; at + PairStride <= image.Length; at += PairStride)
        {
            if (Name(image, at) is not { } name)
            {
                break;
            }

            // The byte three before an entry's name pointer holds the row in
            // its low five bits and the column in its high three. Rows 0..7
            // are the matrix, rows 16..23 the cabinet's switches; any other
            // reads unlisted.
            var strobe = at < 4 ? 0 : image[at - 3];
            var row = strobe & 0x1F;
            var column = strobe >> 5;
            list.Add((name, row < 8 && column < 5
                ? row * 8 + column
                : row is >= 16 and < 24 && column < 5 ? CabinetSwitchBase + column : -1));
        }

        return list;
    }

    /// <summary>
    /// Only switches at CabinetSwitchBase or above can count as doors. Each appears once, in
    /// ascending order.
    /// </summary>
    public static IReadOnlyList<int> ClosedDoors(ReadOnlySpan<byte> image)
        => Read(image).Where(e => e.Switch >= CabinetSwitchBase && ClosedDoorNames.Contains(e.Name))
            .Select(e => e.Switch).Distinct().Order().ToArray();

    private static IReadOnlyList<(string Name, int Switch)> ReadDescriptorCalls(ReadOnlySpan<byte> image)
    {
        var calls = new List<(string, int)>();
        // Every byte checked, up to at + 17, must fit.
        for (var at = 0; at + 20 <= image.Length; at += 2)
        {
            var word = (image[at] << 8) | image[at + 1];
            if (word is 0x2EBC or 0x2F3C or 0x4879 && image[at + 6] == 0x48 && image[at + 7] == 0x78 &&
                image[at + 10] == 0x48 && image[at + 11] == 0x79 && image[at + 16] == 0x4E && image[at + 17] == 0x92)
            {
                var name = BinaryPrimitives.ReadUInt32BigEndian(image[(at + 2)..]);
                if (name < image.Length && IsName(image, (int)name))
                {
                    // Byte +8 is the row and byte +9 the column, mapped as in the table walk.
                    var row = image[at + 8];
                    var strobe = image[at + 9];
                    var column = row < 8 && strobe < 5
                        ? row * 8 + strobe
                        : row is >= 16 and < 24 && strobe < 5 ? CabinetSwitchBase + strobe : -1;
                    calls.Add((ReadName(image, (int)name), column));
                }
            }
        }

        return calls;
    }

    private static string? Name(ReadOnlySpan<byte> image, int entry)
    {
        var address = BinaryPrimitives.ReadUInt32BigEndian(image[entry..]);
        return address < image.Length && IsName(image, (int)address) ? ReadName(image, (int)address) : null;
    }

    private static bool IsName(ReadOnlySpan<byte> image, int at)
    {
        var length = 0;
        while (at + length < image.Length && image[at + length] != 0)
        {
            var c = image[at + length];
            // Names here may have at most 8 characters, against 10 for input-table names.
            if (c is < 32 or > 126 || ++length > 8)
            {
                return false;
            }
        }

        return length > 0 && at + length < image.Length;
    }

    private static string ReadName(ReadOnlySpan<byte> image, int at)
    {
        var length = image[at..].IndexOf((byte)0);
        // Callers check the name first, so the zero is always found.
        return Encoding.ASCII.GetString(image.Slice(at, length)).Trim();
    }

    /// <summary>Bytes between consecutive entries of an 8-byte table.</summary>
    private const int PairStride = 8;

    /// <summary>Bytes between consecutive entries of the input table.</summary>
    private const int InputStride = 12;
}
