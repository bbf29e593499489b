using Sellaren.Layout.Import;
using Sellaren.Layout.Import.Fml;

namespace Sellaren.Layout.Boards.Astra;

/// <summary>A layout's surface gear as its <c>.FML</c> sections record it: <c>FpgaType</c> and
/// <c>IoType</c> (mapped from the recorded 1 or 2), <c>HopperType</c>, <c>IdDetect</c> and the two
/// extra reels' optos, plus the reel optos, door switches and saved-closed switches read alongside.</summary>
/// <param name="FpgaType">The layout's reel fitment.</param>
/// <param name="IoType">The layout's button box.</param>
/// <param name="HopperType">The layout's hopper.</param>
/// <param name="IdDetect">The layout's id detect setting (0 when unset).</param>
/// <param name="Reel56Optos">The layout's two extra reels' optos, or null when unset.</param>
public sealed record AstraLayoutOptions(
    int FpgaType, int IoType, int HopperType, int IdDetect, int? Reel56Optos)
{
    /// <summary>The <c>.FML</c> section holding the layout's Cpu_Fpga_Type (1 or 2).</summary>
    public const uint FpgaTypeSection = 124;

    /// <summary>The <c>.FML</c> section holding the layout's Cpu_IO_Type (1 or 2).</summary>
    public const uint IoTypeSection = 125;

    /// <summary>The <c>.FML</c> section holding the layout's Cpu_Hopper_Type.</summary>
    public const uint HopperTypeSection = 126;

    /// <summary>The <c>.FML</c> section holding the layout's Cpu_Id_Detect.</summary>
    public const uint IdDetectSection = 127;

    /// <summary>The <c>.FML</c> section holding the layout's two extra reels.</summary>
    public const uint Reel56OptosSection = 153;

    /// <summary>The <c>.FML</c> section holding the layout's door switch.</summary>
    public const uint DoorSwitchSection = 31;

    /// <summary>The <c>.FML</c> section holding the layout's second door switch.</summary>
    public const uint SecondDoorSwitchSection = 32;

    /// <summary>Which reel opto each reel section reads; null when the layout names none.</summary>
    public IReadOnlyList<FmlReelOptoProfile> ReelOptos { get; init; }

    /// <summary>The layout's readable door switches, in section order and without repeats;
    /// empty when it has none.</summary>
    public IReadOnlyList<int> DoorSwitches { get; init; } = [];

    /// <summary>The layout's <c>SavedClosed</c> switches, <c>[]</c> when none.</summary>
    public IReadOnlyList<int> SavedClosedSwitches { get; init; } = [];

    /// <summary>The readable door switches among the layout's door switch (section 31) and its
    /// second one (32), in that order and without repeats; empty when neither is readable.</summary>
    public static IReadOnlyList<int> DoorSwitchesOf(FmlSections sections)
    {
        ArgumentNullException.ThrowIfNull(sections);

        // Absent sections drop out as nulls, then unreadable ones, then repeats. Distinct keeps
        // the first copy, so section 31 stays ahead of 32: 31 = 7 and 32 = 7 give [7].
        int[] own = new int?[]
        {
            sections.Int(DoorSwitchSection), sections.Int(SecondDoorSwitchSection),
        }
        .OfType<int>()
        .Where(AstraFmlBinding.Readable)
        .Distinct()
        .ToArray();

        return own.Length > 0 ? own : [];
    }

    /// <summary>Decrypts an accepted <c>.FML</c> layout's whole container through
    /// <see cref="EclFmlDecryptor"/>; null when the file is missing, not an accepted container,
    /// or fails to read or decrypt.</summary>
    /// <param name="path">The file on disk.</param>
    public static byte[] Decode(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // A missing file gives null rather than an exception from the read below.
        if (!File.Exists(path)) { return null; }
        try
        {
            byte[] data = File.ReadAllBytes(path);
            // Only an accepted container is decrypted. Any other content gives null without a
            // decrypt attempt.
            return EclFmlDecryptor.IsEclContainer(data) ? new EclFmlDecryptor().Decrypt(data) : null;
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException
            or IOException or System.Security.Cryptography.CryptographicException
            or IndexOutOfRangeException or ArgumentException)
        {
            // Only these read and decrypt failures become null. Any other exception still reaches
            // the caller.
            return null;
        }
    }

    /// <summary>Reads the Cpu_*_Type sections from an <c>.FML</c> layout; null when the Fpga or
    /// IO type section is absent.</summary>
    /// <param name="sections">An <c>.FML</c> file's section table.</param>
    public static AstraLayoutOptions FromSections(FmlSections sections)
    {
        ArgumentNullException.ThrowIfNull(sections);

        // The recorded 1 reads as 2, anything else as 1.
        if (sections.Int(FpgaTypeSection) is not int fpgaRaw ||
            sections.Int(IoTypeSection) is not int ioRaw)
        {
            // Both type sections must be present. Otherwise there are no options at all, not
            // partial ones.
            return null;
        }
        int fpga = fpgaRaw == 1 ? 2 : 1;
        int io = ioRaw == 1 ? 2 : 1;
        // Hopper and id detect fall back to 0 when absent, while the extra reels' optos stay null.
        int hopper = sections.Int(HopperTypeSection) ?? 0;
        int detect = sections.Int(IdDetectSection) ?? 0;
        return new AstraLayoutOptions(fpga, io, hopper, detect, sections.Int(Reel56OptosSection))
        {
            DoorSwitches = DoorSwitchesOf(sections),
        };
    }

    /// <summary>Reads an <c>.FML</c> layout file's surface gear, or null when the file is not an
    /// accepted layout (see <see cref="Decode"/> and <see cref="FromDecoded"/>).</summary>
    /// <param name="path">The file on disk.</param>
    public static AstraLayoutOptions FromLayoutFile(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        byte[] decoded = Decode(path);
        return decoded is null ? null : FromDecoded(decoded);
    }

    /// <summary>The surface gear of an already-decrypted <c>.FML</c> container, or null when the
    /// decoded blob is not an accepted layout - the same rule <see cref="FromLayoutFile"/>
    /// applies once the file is decrypted.</summary>
    /// <param name="decoded">A decoded container, as <see cref="Decode"/> returns one.</param>
    public static AstraLayoutOptions FromDecoded(byte[] decoded)
    {
        ArgumentNullException.ThrowIfNull(decoded);
        try
        {
            FmlSections sections = FmlSections.Read(decoded);
            AstraLayoutOptions options = FromSections(sections);

            // A TPF0 form shortly past the sections leaves the gear without its records.
            bool rejected = decoded.AsSpan(sections.End,
                    Math.Min(64, decoded.Length - sections.End))
                .IndexOf("TPF0"u8) >= 0;
            // The window is at most 64 bytes, clipped to the blob's end. When TPF0 shows up there,
            // the options keep their door switches but get no reel optos and an empty saved-closed
            // list.
            if (options is null || rejected) { return options; }

            // A record read that throws one of the caught exceptions turns the whole result into
            // null.
            IReadOnlyList<FmlRecord> records = Records(decoded, sections);

            IReadOnlyList<FmlReelOptoProfile> reelOptos = FmlReelOptoProfile.FromRecords(records, 6);

            // Saved-closed switches come from the same records as the reel optos.
            IReadOnlyList<int> savedClosed = AstraProgramLayouts.SavedClosed(records);

            // Only reels the layout names are recorded in it.
            options = options with
            {
                ReelOptos = reelOptos.Count == 0 ? null : reelOptos,
                SavedClosedSwitches = savedClosed.Count == 0 ? [] : savedClosed,
            };
            return options;
        }

        // A container whose sections or records fail to read is not a layout.
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException
            or IndexOutOfRangeException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The records of an accepted <c>.FML</c> container past its sections: the form
    /// reader's first, and the stream reader's when it finds none.</summary>
    /// <param name="decoded">A decoded container, as <see cref="Decode"/> returns one.</param>
    /// <param name="sections">The container's parsed section table.</param>
    public static IReadOnlyList<FmlRecord> Records(byte[] decoded, FmlSections sections)
    {
        ArgumentNullException.ThrowIfNull(sections);

        AstraFmlBinding binding = new();
        // Only a null from the form reader brings in the stream reader, which starts at the
        // section table's end. An empty form list is returned as is.
        return FmlImporter.FormRecords(decoded, sections)
            ?? FmlStreamReader.Read(decoded, sections.End, binding.ExtraCommonU32);
    }
}
