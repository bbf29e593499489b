namespace Sellaren.Layout.Import;

/// <summary>
/// One component record of a layout stream: its type code, where it sat, and the properties read
/// from its two blocks (see <see cref="FmlStreamReader"/>). Numbers are held as <see cref="long"/>,
/// texts as <see cref="string"/>, bitmaps as <see cref="FmlImage"/>.
/// </summary>
/// <param name="Type">The component's type code (<see cref="FmlStreamReader.Types"/>).</param>
/// <param name="Offset">Where the record starts in the stream.</param>
/// <param name="Length">The record's whole length, header included.</param>
/// <param name="Common">The properties any component may carry.</param>
/// <param name="Specific">The properties of the component's own type.</param>
/// <param name="Unparsed">Why reading stopped short, or null when the record was read whole.</param>
public sealed record FmlRecord(
    int Type,
    int Offset,
    int Length,
    IReadOnlyDictionary<int, object?> Common,
    IReadOnlyDictionary<int, object?> Specific,
    string? Unparsed)
{
    /// <summary>The common property that carries the component's caption.</summary>
    private const int CaptionProperty = 40;

    /// <summary>The common property that carries the caption as wide text, where there is one.</summary>
    private const int WideCaptionProperty = 63;

    /// <summary>The common property holding the component's lamp numbers.</summary>
    private const int LampListProperty = 57;

    /// <summary>A common number, or <paramref name="fallback"/> where the record does not carry it.</summary>
    public long Int(int property, long fallback = 0) => Number(Common, property) ?? fallback;

    /// <summary>A number of the component's own type, or <paramref name="fallback"/> where it is absent.</summary>
    public long SpecificInt(int property, long fallback = 0) => Number(Specific, property) ?? fallback;

    /// <summary>A colour of the component's own type as its 24-bit value, or null where it is absent.</summary>
    public uint? SpecificColour(int property) => Number(Specific, property) is { } value ? (uint)value : null;

    /// <summary>A bitmap of the component's own type, or null where it is absent.</summary>
    public FmlImage? Image(int property) => Specific.GetValueOrDefault(property) as FmlImage;

    /// <summary>The component's lamp numbers, in order; empty where it has none.</summary>
    public IReadOnlyList<int> LampList => Common.GetValueOrDefault(LampListProperty) as int[] ?? [];

    /// <summary>The component's caption: its wide text where it has one, else its plain text; null where it has neither.</summary>
    public string? Caption =>
        Common.GetValueOrDefault(WideCaptionProperty) as string is { Length: > 0 } wide ? wide
        : Common.GetValueOrDefault(CaptionProperty) as string;

    private static long? Number(IReadOnlyDictionary<int, object?> block, int property) =>
        block.GetValueOrDefault(property) switch
        {
            long value => value,
            int value => value,
            bool value => value ? 1 : 0,
            _ => null,
        };
}
