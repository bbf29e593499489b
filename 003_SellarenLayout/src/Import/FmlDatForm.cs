/*
 * Reads the form stream that follows the section data of a decoded file and turns its component
 * tree into layout records whose properties are numeric ids. Read makes the root form the first
 * record, then converts each child in order and reports any child class it does not handle as
 * skipped. Every bitmap goes through one BitmapPool that starts as a copy of the decoded bytes and
 * appends each distinct image once. Image offsets therefore point into the data array that Read
 * returns. Lamp, button and reel numbers come from bit fields of each component's Tag, and named
 * properties can override them.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Sellaren.Layout.Import.Dfm;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Sellaren.Layout.Import;

/// <summary>
/// fml.dat as a Borland form stream (TPF0) holding the component tree of the
/// display board. Each component's properties are read through the DFM value model
/// and lifted into a layout record; the component bitmaps are appended to the
/// file's data as the element's image blocks, shared where their content matches.
/// </summary>
internal static class FmlDatForm
{
    private const long LampFlag = 0x2_0000;               // T2_LampFlag
    private const long SecondLampFlag = 0x1_0000;         // T2_SecondLampFlag
    private const long ButtonFlag = 0x4000_0000;          // T2_ButtonFlag
    private const long CoinFlag = 0x8000_0000;            // T2_CoinFlag
    private const long LockFlag = 0x8_0000;               // T2_LockFlag

    /// <summary>
    /// Searches a window of at most 64 bytes that starts at sections.End, and shrinks the window to
    /// the bytes that remain; with nothing left after the sections the window is empty and the
    /// result is false.
    /// </summary>
    public static bool IsForm(byte[] decoded, FmlSections sections) =>
        decoded.AsSpan(sections.End, Math.Min(64, decoded.Length - sections.End)).IndexOf("TPF0"u8) >= 0;

    public static (IReadOnlyList<FmlRecord> Records, byte[] Data) Read(byte[] decoded, FmlSections sections, FmlImportReport report)
    {
        // Parsing starts right after the sections, at the same offset IsForm checked.
        DfmComponent root = DfmReader.ReadForm(decoded, sections.End);
        // Seeding the pool with the whole decoded buffer makes every appended image offset count
        // from the start of the file's data, not from the start of the pool.
        var pool = new BitmapPool(decoded);
        // The panel always comes first and carries index 0.
        var records = new List<FmlRecord> { Panel(root, pool) };
        int index = 0, locked = 0;
        foreach (DfmComponent child in root.Children)
        {
            // The index is raised before conversion, so skipped children still use up a number; if
            // the third child is skipped, the fourth is still index 4.
            index++;
            // locked is passed by reference so Convert can count disabled buttons across all
            // children for the note below.
            FmlRecord? converted = Convert(child, index, sections, pool, ref locked);
            if (converted is null)
            {
                string element = $"legacy {child.ClassName}";
                report.Skip(element);
                // A skipped child is reported with type 0 and no record.
                report.Outcome(new FmlRecordOutcome(index, 0, null, element, null));
                continue;
            }
            records.Add(converted);
        }
        // The count covers all children, the skipped ones too.
        report.Note(string.Create(CultureInfo.InvariantCulture, $"layout format: legacy form stream (TPF0), {root.Children.Count} components"));
        if (locked > 0)
            report.Note(string.Create(CultureInfo.InvariantCulture, $"{locked} locked button(s) imported with no input, as MFME does not press them"));
        // The returned data is the decoded bytes followed by each distinct bitmap, in the order
        // they were first added.
        return (records, pool.ToArray());
    }

    /// <summary>The root form as the panel record, set first.</summary>
    private static FmlRecord Panel(DfmComponent root, BitmapPool pool)
    {
        // Ids 3 and 4 hold height and width here, the same ids Convert uses; a missing property
        // becomes 0.
        var common = new Dictionary<int, object?> { [3] = root.Int("Height", 0), [4] = root.Int("Width", 0) };
        var specific = new Dictionary<int, object?>();
        // Put drops a null, so an unresolved colour leaves id 1 unset instead of storing null.
        Put(specific, 1, Colour32(root.Get("Color")));
        Put(specific, 3, pool.Blob(root.Binary("Background.Data")));
        return new FmlRecord(1, 0, 0, common, specific, null);
    }

    /// <summary>One legacy component to its (type, common, specific); each picture becomes an image block of its own.</summary>
    private static FmlRecord? Convert(DfmComponent c, int index, FmlSections sections, BitmapPool pool, ref int locked)
    {
        long tag = c.Int("Tag", 0);
        // Only the two button classes get a default size of 25 high and 75 wide when Height or
        // Width is absent.
        bool button = c.ClassName is "TzcShapeBitColBtn" or "TzNWColorBtn";
        var common = new Dictionary<int, object?>
        {
            [1] = c.Int("Left", 0),
            [2] = c.Int("Top", 0),
            [3] = c.Int("Height", button ? 25 : 0),
            [4] = c.Int("Width", button ? 75 : 0),
        };
        // Id 7 is written only for hidden components; a visible component leaves it unset.
        if (!c.Bool("Visible", true))
            common[7] = 0L;
        var specific = new Dictionary<int, object?>();
        string name = c.Text("Caption");
        if (!string.IsNullOrEmpty(name))
            common[40] = name;
        FmlFont? font = Font(c);
        if (font is not null)
            common[39] = font;
        // Takes bits 20–27 of the tag; for example tag 0x0300_0000 gives 0x30, which is 48, and a
        // result of 0 stores nothing.
        int memory = (int)((tag & 0xFF0_0000) >> 20); // T2_ReturnMemory
        if (memory > 0)
            common[22] = (long)memory;

        switch (c.ClassName)
        {
            case "TLamp" or "TLamp2":
            {
                int lamp = Lamp(tag);
                common[5] = (long)lamp;
                FmlImage? on = pool.Blob(c.Binary("OnImage1.Data"));
                FmlImage? off = pool.Blob(c.Binary("OffImage.Data"));
                Put(specific, 1, on);
                Put(specific, 3, off);
                Put(specific, 4, Colour32(c.Get("Colour1")));
                Put(specific, 6, Colour32(c.Get("BackColor")));
                // The transparent colour is taken from the bottom-left pixel of the off image, or
                // of the on image when there is no off image.
                if (c.Bool("Trans", false))
                    Put(specific, 5, BottomLeft(c.Binary("OffImage.Data") ?? c.Binary("OnImage1.Data")));
                // The button bit is tested before the second-lamp bit, so a tag with both bits set
                // is treated as a button. A Button property replaces the button number taken from
                // the tag.
                if ((tag & ButtonFlag) != 0)
                {
                    common[24] = c.Int("Button", ButtonNumber(tag));
                    common[57] = new[] { lamp };
                }
                else if ((tag & SecondLampFlag) != 0)
                {
                    common[57] = new[] { lamp, SecondLamp(tag) };
                    Put(specific, 2, pool.Blob(c.Binary("OnImage2.Data")));
                    // Blending is chosen only when neither image decoded and Colour2 resolves. Its
                    // colour then overwrites id 5, even if Trans set that id above.
                    if (on is null && off is null && Colour32(c.Get("Colour2")) is { } onColour)
                    {
                        common[28] = 2L; // TL_BlendLampImage
                        specific[5] = onColour;
                    }
                }
                else
                    common[57] = new[] { lamp };
                return Record(4, index, common, specific);
            }
            case "TzcShapeBitColBtn" or "TzNWColorBtn":
            {
                // A button counts as a coin input when bit 31 is set, or when bits 18 and 15 are
                // both set.
                bool coin = (tag & CoinFlag) != 0 || ((tag & 0x4_0000) != 0 && (tag & 0x8000) != 0);
                bool disabled = (tag & LockFlag) != 0 || !c.Bool("Enabled", true);
                // Coin takes precedence over disabled. A disabled button gets no id 24; it is only
                // counted.
                if (coin)
                    common[41] = 1L;
                else if (disabled)
                    locked++;
                else
                    common[24] = (long)ButtonNumber(tag);
                var inputs = new List<int>();
                if ((tag & LampFlag) != 0)
                    inputs.Add(Lamp(tag));
                // A Lamp2 of 5 adds lamp 4; 0 or a negative value adds nothing.
                if (c.Int("Lamp2", 0) > 0)
                    inputs.Add((int)c.Int("Lamp2", 0) - 1); // Lamp2 is the second lamp number + 1, 0 for none
                if (inputs.Count > 0)
                    common[57] = inputs.ToArray();
                // Each colour falls back to Colour1 or Colour2. The off colour then falls back to
                // clBtnFace, which is always in Named, so id 3 is always set.
                Put(specific, 2, Colour32(c.Get("OnColor") ?? c.Get("Colour1")));
                Put(specific, 3, Colour32(c.Get("OffColor") ?? c.Get("Colour2")) ?? Colour32(new DfmIdent("clBtnFace")));
                return Record(5, index, common, specific);
            }
            case "TSevenSegment":
            {
                // For example, tag 43 stores element number 3.
                common[5] = tag % 40;
                Put(specific, 5, Colour32(c.Get("Color")));
                Put(specific, 6, Colour32(c.Get("OnColor")));
                Put(specific, 7, Colour32(c.Get("OffColor")));
                return Record(14, index, common, specific);
            }
            case "TReel":
                return Reel(c, tag, index, common, specific, sections, pool);
            case "TFancyReel":
                return FancyReel(c, tag, index, common, specific, sections, pool);
            case "TBandReel":
                return BandReel(c, tag, index, common, specific, pool);
            case "TCheckBox":
                common[24] = (long)ButtonNumber(tag);
                // The box counts as checked when either Checked is true or State names the checked
                // state.
                specific[1] = c.Bool("Checked", false) || c.Text("State") == "cbChecked" ? 1L : 0L;
                return Record(20, index, common, specific);
            case "TAlpha":
                // The whole tag is stored as the element number, unmasked.
                common[5] = tag;
                specific[3] = 16L;
                return Record(7, index, common, specific);
            case "TDotAlpha":
                specific[1] = c.Int("SizeX", 2);
                specific[2] = c.Int("SizeY", 2);
                specific[3] = c.Int("Intensity", 31);
                Put(specific, 5, Colour32(c.Get("Colour")));
                return Record(19, index, common, specific);
            case "TLabel":
            {
                if ((tag & LampFlag) != 0)
                    common[57] = new[] { Lamp(tag) };
                Put(specific, 1, Colour32(c.Get("Color")));
                specific[2] = c.Bool("Transparent", false) ? 1L : 0L;
                return Record(10, index, common, specific);
            }
            case "TImage":
                // PictureBitmap strips the class-name prefix; pool.Blob then reads the
                // length-prefixed bitmap that remains.
                Put(specific, 2, pool.Blob(PictureBitmap(c.Binary("Picture.Data"))));
                return Record(11, index, common, specific);
        }
        return null;
    }

    private static FmlRecord Reel(DfmComponent c, long tag, int index, Dictionary<int, object?> common, Dictionary<int, object?> specific, FmlSections sections, BitmapPool pool)
    {
        // The default number is tag bits 0–2 plus bit 28 moved down to bit 3; tag 0x1000_0002
        // gives 2 | 8 = 10.
        int number = (int)c.Int("Number", tag & 7 | (tag & (1L << 28)) >> 25);
        int stops = (int)c.Int("Stops", 0);
        // When Stops is missing or not positive, the second word of Hint supplies the count; Hint
        // "x 20" gives 20.
        string[] hint = (c.Text("Hint") ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (stops <= 0 && hint.Length >= 2 && int.TryParse(hint[1], NumberStyles.None, CultureInfo.InvariantCulture, out int hinted))
            stops = hinted;
        stops = stops > 0 ? stops : 16;
        common[5] = (long)number;
        specific[4] = (long)stops;
        // The lamp list starts with -1, followed by three lamps that are 8 apart. With origin (2,
        // 1) and reel 3 the lamps are 20, 28 and 36.
        if (c.Bool("ReelLamps", false) && !c.Bool("CustomLamps", false) && sections.ReelLampOrigin is (int x, int y))
            common[57] = new[] { -1, x * 8 + y + number, (x + 1) * 8 + y + number, (x + 2) * 8 + y + number };
        var symbols = new List<byte[]>();
        // Symbols are read in order until the first one that is missing or not a valid bitmap; any
        // later symbols are ignored.
        for (int i = 1; i <= stops; i++)
        {
            byte[]? bitmap = BorlandBitmap(c.Binary(string.Create(CultureInfo.InvariantCulture, $"reel{i}.Data")));
            if (bitmap is null)
                break;
            symbols.Add(bitmap);
        }
        Put(specific, 14, symbols.Count == stops ? pool.Band(symbols) : null); // only a complete set of symbols is joined into a strip
        Put(specific, 15, pool.Blob(c.Binary("Mask.Data")));
        if (c.Bool("Reversed", false))
            specific[19] = 1L;
        specific[3] = c.Int("Offset", 0);
        // A win line is set only when WinLine is true and WinLines is positive.
        specific[11] = c.Bool("WinLine", true) && c.Int("WinLines", 1) > 0 ? 1L : 0L;
        return Record(3, index, common, specific);
    }

    /// <summary>A reel given as one whole-band strip with its lamps.</summary>
    private static FmlRecord FancyReel(DfmComponent c, long tag, int index, Dictionary<int, object?> common, Dictionary<int, object?> specific, FmlSections sections, BitmapPool pool)
    {
        int number = (int)c.Int("Number", tag & 7 | (tag & (1L << 28)) >> 25);
        common[5] = (long)number;
        // Unlike Reel, a missing Stops falls straight back to 16, and Hint is not consulted.
        specific[4] = c.Int("Stops", 16);
        // TotalSteps and RHeight are copied only when they are stored as integers.
        if (c.Get("TotalSteps") is long steps)
            specific[5] = steps;
        if (c.Get("RHeight") is long band)
            specific[17] = band;
        if (c.Bool("Lamps", false))
        {
            if (c.Bool("CustomLamps", false))
                common[57] = Enumerable.Range(1, 5).Select(i => (int)c.Int(string.Create(CultureInfo.InvariantCulture, $"Lamp{i}"), -1)).Select(l => l < 0 ? -1 : l).ToArray();
            else if (sections.ReelLampOrigin is (int x, int y))
                common[57] = new[] { -1, x * 8 + y + number, (x + 1) * 8 + y + number, (x + 2) * 8 + y + number };
        }
        Put(specific, 14, pool.Blob(c.Binary("Band.Data")));
        Put(specific, 15, pool.Blob(c.Binary("LampMask.Data")));
        if (c.Bool("Reversed", false))
            specific[19] = 1L;
        specific[3] = c.Int("Offset", 0);
        return Record(3, index, common, specific);
    }

    private static FmlRecord BandReel(DfmComponent c, long tag, int index, Dictionary<int, object?> common, Dictionary<int, object?> specific, BitmapPool pool)
    {
        // The default number uses the same tag bits as Reel and FancyReel.
        common[5] = c.Int("Number", tag & 7 | (tag & (1L << 28)) >> 25);
        specific[1] = c.Int("Stops", 16);
        specific[2] = c.Int("TotalSteps", 320);
        specific[3] = c.Int("Offset", 0);
        specific[10] = c.Int("Width", 0) >= c.Int("Height", 0) ? 1L : 0L; // horizontal when at least as wide as high
        if (c.Bool("Reversed", false))
            specific[11] = 1L;
        if (c.Bool("Lamps", false))
        {
            // The lamp list is always Lamp1 to Lamp5 here, with no fallback to the reel lamp
            // origin.
            specific[6] = 1L; // BR_HasLamps
            common[57] = Enumerable.Range(1, 5).Select(i => (int)c.Int(string.Create(CultureInfo.InvariantCulture, $"Lamp{i}"), -1)).Select(l => l < 0 ? -1 : l).ToArray();
        }
        Put(specific, 9, pool.Blob(c.Binary("Band.Data")));
        Put(specific, 7, pool.Blob(c.Binary("LampMask.Data")));
        return Record(8, index, common, specific);
    }

    private static FmlRecord Record(int type, int index, Dictionary<int, object?> common, Dictionary<int, object?> specific) =>
        new(type, index, 0, common, specific, null);

    private static void Put(Dictionary<int, object?> block, int id, object? value)
    {
        // Skipping nulls keeps absent values out of the block entirely.
        if (value is not null)
            block[id] = value;
    }

    /// <summary>
    /// Bits 0–7 of the tag, plus bit 28 moved to bit 8; tag 0x1000_0005 gives 5 + 256 = 261.
    /// </summary>
    private static int Lamp(long tag) => (int)(tag & 0xFF | (tag & (1L << 28)) >> 20);

    /// <summary>The extra lamp number.</summary>
    private static int SecondLamp(long tag) => (int)((tag & 0xFF00) >> 8 | (tag & (1L << 29)) >> 21);

    /// <summary>
    /// Bits 8–14 of the tag; bit 15 is dropped, so tag 0x8300 gives 0x83 &amp; 0x7F = 3.
    /// </summary>
    private static int ButtonNumber(long tag) => (int)((tag & 0xFF00) >> 8 & 0x7F);

    /// <summary>A VCL colour — a literal or a named colour — as an opaque ARGB integer; null is no colour.</summary>
    private static long? Colour32(object? value)
    {
        uint colour;
        switch (value)
        {
            // Names match without regard to case. An unknown name, or a literal outside 0 to
            // 0xFFFFFF such as a negative value, gives null.
            case DfmIdent ident when Named.TryGetValue(ident.Name, out uint resolved):
                colour = resolved;
                break;
            case long literal when literal is >= 0 and <= 0xFFFFFF:
                colour = (uint)literal;
                break;
            default:
                return null;
        }
        // Moves the low byte to the red position and the high byte to blue; clRed, 0x0000FF,
        // becomes 0xFFFF0000.
        return 0xFF00_0000 | (colour & 0xFF) << 16 | colour & 0xFF00 | (colour >> 16 & 0xFF); // a VCL TColor is (B, G, R)
    }

    /// <summary>
    /// Values are in the same blue-green-red byte order as literal colours, so Colour32 swaps both
    /// kinds the same way.
    /// </summary>
    private static readonly Dictionary<string, uint> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["clBlack"] = 0x000000, ["clMaroon"] = 0x000080, ["clGreen"] = 0x008000, ["clOlive"] = 0x008080,
        ["clNavy"] = 0x800000, ["clPurple"] = 0x800080, ["clTeal"] = 0x808000, ["clGray"] = 0x808080,
        ["clSilver"] = 0xC0C0C0, ["clRed"] = 0x0000FF, ["clLime"] = 0x00FF00, ["clYellow"] = 0x00FFFF,
        ["clBlue"] = 0xFF0000, ["clFuchsia"] = 0xFF00FF, ["clAqua"] = 0xFFFF00, ["clWhite"] = 0xFFFFFF,
        ["clMoneyGreen"] = 0xC0DCC0, ["clSkyBlue"] = 0xF0CAA6, ["clCream"] = 0xF0FBFF, ["clMedGray"] = 0xA4A0A0,
        ["clBtnFace"] = 0xF0F0F0, ["clWindow"] = 0xFFFFFF, ["clWindowText"] = 0x000000,
    };

    /// <summary>The component's Font properties as a layout font.</summary>
    private static FmlFont? Font(DfmComponent c)
    {
        string? face = c.Text("Font.Name");
        // Without Font.Name no font is produced, even if other Font properties are set.
        if (face is null)
            return null;
        // Heights are usually negative pixel sizes. The default -11 becomes 11, which converts to
        // 8.25 and rounds to 8; -16 gives 12.
        long height = Math.Abs(c.Int("Font.Height", -11));
        string[] style = c.Get("Font.Style") as string[] ?? Array.Empty<string>();
        // Unlike Colour32, the font colour keeps its source byte order and has no alpha; an
        // unresolved colour becomes black.
        uint colour = c.Get("Font.Color") switch
        {
            DfmIdent ident when Named.TryGetValue(ident.Name, out uint named) => named,
            long literal when literal is >= 0 and <= 0xFFFFFF => (uint)literal,
            _ => 0x000000u,
        };
        // Bold sets bit 1 and italic sets bit 2; any other styles are ignored.
        byte mask = (byte)((style.Contains("fsBold") ? 1 : 0) | (style.Contains("fsItalic") ? 2 : 0));
        return new FmlFont(face, (int)Math.Round(height * 72.0 / 96.0), colour, mask);
    }

    /// <summary>A TImage's bitmap out of the TBitmap stream-property framing.</summary>
    private static byte[]? PictureBitmap(byte[]? data)
    {
        if (data is null || data.Length < 2)
            return null;
        // The first byte is the length of the class name that follows it; the name must be
        // TBitmap, and bytes must remain after it.
        int length = data[0];
        if (Encoding.Latin1.GetString(data.AsSpan(1, Math.Min(length, data.Length - 1))) != "TBitmap" || data.Length <= 1 + length)
            return null;
        // The remainder still begins with the uint32 length prefix that BorlandBitmap reads.
        return data[(1 + length)..];
    }

    /// <summary>The bottom-left pixel of a framed bitmap as an opaque ARGB integer; null when it cannot be decoded.</summary>
    private static long? BottomLeft(byte[]? blob)
    {
        byte[]? bitmap = BorlandBitmap(blob);
        if (bitmap is null)
            return null;
        try
        {
            using Image<Rgba32> image = Image.Load<Rgba32>(bitmap);
            // Reads column 0 of the last row, the bottom-left pixel of the decoded image.
            var pixel = image[0, image.Height - 1];
            // Decoded pixels are already in red-green-blue order, so unlike Colour32 nothing is
            // swapped.
            return 0xFF00_0000 | ((long)pixel.R) << 16 | ((long)pixel.G) << 8 | pixel.B;
        }
        catch (Exception ex) when (ex is UnknownImageFormatException or InvalidImageContentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Borland TBitmap framing — uint32 length, then the "BM" bitmap of that length.</summary>
    private static byte[]? BorlandBitmap(byte[]? blob)
    {
        // The blob needs at least the 4-byte length plus a 14-byte bitmap file header.
        if (blob is null || blob.Length < 4 + 14)
            return null;
        int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(blob);
        // The length must cover a header and fit in the blob, and the data must begin with "BM". A
        // length too large for int turns negative and is rejected here.
        if (length < 14 || 4 + length > blob.Length || blob[4] != 'B' || blob[5] != 'M')
            return null;
        // Any bytes after the stated length are dropped.
        return blob[4..(4 + length)];
    }

    /// <summary>Appends the component bitmaps to the file's data, each distinct content once, and hands out their offsets and sizes.</summary>
    private sealed class BitmapPool
    {
        private readonly MemoryStream _data = new();
        /// <summary>
        /// The key is the hex SHA-256 of the bitmap bytes, so byte-identical bitmaps share one
        /// block.
        /// </summary>
        private readonly Dictionary<string, FmlImage> _seen = new(StringComparer.Ordinal); // by content hash

        public BitmapPool(byte[] decoded) => _data.Write(decoded);

        /// <summary>A framed bitmap as an image in the pool.</summary>
        public FmlImage? Blob(byte[]? blob)
        {
            byte[]? bmp = BorlandBitmap(blob);
            return bmp is null ? null : Add(bmp);
        }

        /// <summary>A reel's symbols set one above another in one 24-bit bitmap; null when their widths differ or one cannot be decoded.</summary>
        public FmlImage? Band(IReadOnlyList<byte[]> symbols)
        {
            var pictures = new List<Image<Rgba32>>();
            try
            {
                foreach (byte[] bmp in symbols)
                    pictures.Add(Image.Load<Rgba32>(bmp));
                // Every symbol must be as wide as the first; the caller only passes a non-empty
                // list.
                if (pictures.Any(p => p.Width != pictures[0].Width))
                    return null;
                // The strip is the common width and the sum of all symbol heights.
                using var band = new Image<Rgba32>(pictures[0].Width, pictures.Sum(p => p.Height));
                int y = 0;
                foreach (Image<Rgba32> p in pictures)
                {
                    // Symbols are stacked from the top in list order, and each one starts where
                    // the previous one ended.
                    band.Mutate(g => g.DrawImage(p, new Point(0, y), 1f));
                    y += p.Height;
                }
                using var stream = new MemoryStream();
                // The strip is re-encoded as 24-bit, so any alpha is lost.
                band.SaveAsBmp(stream, new SixLabors.ImageSharp.Formats.Bmp.BmpEncoder { BitsPerPixel = BmpBitsPerPixel.Pixel24 });
                // The hash is taken of the encoded strip, so two reels with identical symbols
                // share one block.
                return Add(stream.ToArray());
            }
            catch (Exception ex) when (ex is UnknownImageFormatException or InvalidImageContentException or NotSupportedException)
            {
                return null;
            }
            finally
            {
                // The decoded symbols are disposed on every path, early returns included.
                pictures.ForEach(p => p.Dispose());
            }
        }

        /// <summary>Adds a bitmap unless the same content is already in the pool, whose block is then reused.</summary>
        private FmlImage Add(byte[] bmp)
        {
            string hash = System.Convert.ToHexString(SHA256.HashData(bmp));
            if (!_seen.TryGetValue(hash, out FmlImage? image))
            {
                // The offset is the current stream length, so the first image added starts at
                // decoded.Length.
                image = new FmlImage((int)_data.Length, bmp.Length);
                _data.Write(bmp);
                _seen[hash] = image;
            }
            return image;
        }

        /// <summary>
        /// Copies everything written so far: the decoded bytes followed by each distinct image.
        /// </summary>
        public byte[] ToArray() => _data.ToArray();
    }
}
