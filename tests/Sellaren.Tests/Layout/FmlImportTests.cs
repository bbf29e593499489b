/*
 * Builds decoded FML layout streams byte by byte and feeds them to FmlImporter with a Scorpion 2
 * binding, checking the canvas, lamp and switch elements and the import report, then reads a small
 * form stream with DfmReader. Stream writes the header in its constructor, so records always
 * follow it. Every number is written in the machine's byte order, as BitConverter gives it.
 */
using System.Text;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Scorpion2;
using Sellaren.Layout.Import;
using Xunit;

namespace Sellaren.Tests.Layout;

public class FmlImportTests
{
    /// <summary>Builds a decoded layout: the numbered sections, the end marker, then the component records.</summary>
    private sealed class Stream
    {
        private readonly List<byte> _bytes = [];

        public Stream(string name)
        {
            var text = Encoding.Latin1.GetBytes(name + "\0");
            // The Latin-1 name with its NUL ending is preceded by its byte length, and 0xFFFFFFFF
            // closes the sections before the records.
            U32(12).U32(text.Length).Bytes(text).U32(0xFFFFFFFF).U32(0);
        }

        public Stream U32(long value) { _bytes.AddRange(BitConverter.GetBytes((uint)value)); return this; }

        public Stream Bytes(params byte[] bytes) { _bytes.AddRange(bytes); return this; }

        /// <summary>One record: type, whole length, the $3D marker and four bytes, then its two blocks.</summary>
        public Stream Record(int type, byte[] common, byte[] specific)
        {
            // 13 is the fixed part, four bytes of type, four of length and five marker bytes, so
            // the length counts the whole record.
            U32(type).U32(13 + common.Length + specific.Length).Bytes(0x3D, 0, 0, 0, 0).Bytes(common).Bytes(specific);
            return this;
        }

        public byte[] ToArray() => [.. _bytes];
    }

    /// <summary>A block of property/value pairs: a u32 value is four bytes, a byte[] value is written as given.</summary>
    private static byte[] Block(params (byte Property, object Value)[] pairs)
    {
        var block = new List<byte>();
        foreach (var (property, value) in pairs)
        {
            block.Add(property);
            // An int value is cast through uint to four bytes, while a byte[], such as the output
            // of Text, goes in unchanged.
            block.AddRange(value is byte[] raw ? raw : BitConverter.GetBytes((uint)(int)value));
        }

        // A zero property byte ends the block.
        block.Add(0);
        return [.. block];
    }

    /// <summary>
    /// A four-byte length comes first, then the Latin-1 characters.
    /// </summary>
    private static byte[] Text(string text) => [.. BitConverter.GetBytes(text.Length), .. Encoding.Latin1.GetBytes(text)];

    private static readonly Scorpion2FmlBinding Board = new([(0, 10)]);

    [Fact]
    public void RecordStreamImportsAsACanvasWithItsLampsAndSwitches()
    {
        var decoded = new Stream("Test Game   A. Author")
            .Record(1, Block((4, 640), (3, 480)), Block((1, 0x00FF00)))
            .Record(4, Block((1, 10), (2, 20), (4, 30), (3, 30), (56, 1), (57, BitConverter.GetBytes(12)), (40, Text("WIN"))), Block())
            .Record(20, Block((1, 50), (2, 60), (4, 40), (3, 20), (24, 5)), [1, 1, 0])
            .ToArray();

        var import = FmlImporter.ImportDecoded(decoded, Board, "test.fml");

        // Only "Test Game" is kept from the header text; properties 4 and 3 of the first record
        // give the 640 by 480 canvas, and its colour 0x00FF00 comes out as "#FF00FF00".
        Assert.Equal(("Test Game", 640.0, 480.0, "#FF00FF00"), (import.Name, import.CanvasWidth, import.CanvasHeight, import.BackgroundColour));
        var lamp = Assert.IsType<LampElement>(import.Elements[0]);
        Assert.Equal((10.0, 20.0, 30.0, 1, 4), (lamp.X, lamp.Y, lamp.Width, lamp.Lamp.Port, lamp.Lamp.Bit));
        var toggle = Assert.IsType<ButtonElement>(import.Elements[1]);
        Assert.True(toggle.Toggle && toggle.ClosedAtPowerOn);
        Assert.Equal(50, toggle.X);
        // The type-20 record becomes a toggle closed at power on, listed by switch 5 from its
        // property 24.
        Assert.Equal([5], import.ClosedSwitches);
        // All three records count as components with one outcome each, but the canvas record
        // yields no element, so only two elements reach the manifest.
        Assert.Equal(3, import.Components.Count);
        Assert.Equal(3, import.Report.Outcomes.Count);

        var manifest = import.ApplyTo(new LayoutManifest { Board = Board.BoardKey }, []);
        Assert.Equal(2, manifest.Elements.Count);
        Assert.Equal(640, manifest.CanvasWidth);
    }

    [Fact]
    public void AnUnreadablePropertyIsReportedAndAShortStreamIsRefused()
    {
        var partial = new Stream("x").Record(4, Block((1, 0), (2, 0), (4, 5), (3, 5), (200, 0)), Block()).ToArray();
        var import = FmlImporter.ImportDecoded(partial, Board);
        // Property 200 cannot be read, so the lamp is imported partially and the skip summary is
        // non-null.
        Assert.Single(import.Report.Partial);
        Assert.NotNull(import.Report.SkippedSummary());

        var stray = new Stream("x").Record(1, Block((4, 8), (3, 8)), Block()).Bytes(1, 2, 3).ToArray();
        // The three bytes after the last record cannot form a record, so the whole stream is
        // refused.
        Assert.Throws<InvalidDataException>(() => FmlImporter.ImportDecoded(stray, Board));
    }

    [Fact]
    public void AFormCollectionIsReadItemByItem()
    {
        // Items holds one item, opened by its list tag, with Tag = 7; Top = 5 follows it.
        byte[] stream = [.. "TPF0\u0005TForm\u0001F\u0005Items"u8, 0x0E, 0x01, .. "\u0003Tag"u8, 0x02, 7, 0, 0, .. "\u0003Top"u8, 0x02, 5, 0, 0];
        var form = Sellaren.Layout.Import.Dfm.DfmReader.ReadForm(stream);
        Assert.Equal(5, form.Int("Top", 0));
        // Items reads as a list of items, each a list of name/value pairs, and Tag holds 7 as a
        // long.
        Assert.Equal(7L, Assert.Single(Assert.IsType<List<KeyValuePair<string, object?>>>(Assert.Single(Assert.IsType<List<object?>>(form.Get("Items"))))).Value);
    }
}
