using System.Globalization;
using System.Text.Json.Serialization;

namespace Sellaren.Layout;

/// <summary>
/// A meter's count drawn as a row of digit wheels.
/// </summary>
public sealed record MeterElement : LayoutElement
{
    /// <summary>Which meter's count to display.</summary>
    public int Meter { get; init; }

    /// <summary>
    /// How many digits the readout shows. A count with more digits than this shows its lowest
    /// digits.
    /// </summary>
    public int Digits { get; init; } = 6;

    public string Label { get; init; }

    public double FontSize { get; init; } = 20;
    public string? FontFamily { get; init; }
    public string? Colour { get; init; }
    public string? BackgroundColour { get; init; }
    public string? BorderColour { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double CornerRadius { get; init; }

    /// <summary>
    /// The wheels this readout shows for a count: <see cref="Digits"/> of them (1 to 12), holding
    /// the lowest digits and wrapping for anything bigger. A negative count wraps the same way.
    /// </summary>
    public string Wheels(long count)
    {
        // Capped at 12 digits, so the span (10^12 at most) and the sums below stay well inside a
        // long.
        int width = Math.Clamp(Digits, 1, 12);
        long span = 1;
        for (int i = 0; i < width; i++) span *= 10;
        // Adding span before the second modulo makes a negative remainder positive: with 3 digits,
        // -1 gives 999 and 1234 gives 234.
        long remainder = ((count % span) + span) % span;
        return remainder.ToString(new string('0', width), CultureInfo.InvariantCulture);
    }
}
