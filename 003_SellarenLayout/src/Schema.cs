using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core;

namespace Sellaren.Layout;

/// <summary>
/// A seven-segment LED readout bound to a channel. <see cref="Digits"/> is the panel's width
/// in digits, <see cref="DigitOffset"/> and <see cref="ReverseDigits"/> map them onto the value,
/// <see cref="Placeholder"/> is drawn in place of the value, and the <see cref="Style"/> names a
/// preset that resolves to a lit/unlit colour pair.
/// </summary>
public sealed record SegmentDisplayElement : LayoutElement
{
    /// <summary>The channel whose value the panel displays, zero-based.</summary>
    public int Channel
    {
        get; init;
    }

    /// <summary>The panel's width in digits.</summary>
    public int Digits { get; init; } = 4;

    /// <summary>The digit the panel's least significant digit lights from; <see cref="ReverseDigits"/> flips it.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int DigitOffset
    {
        // Zero is left out when the element is written, and a missing value reads back as zero, so
        // the two mean the same.
        get; init;
    }

    /// <summary>Whether the panel lights its digits in reverse.</summary>
    public bool ReverseDigits
    {
        get; init;
    }

    /// <summary>Whether the panel sits on a bezel.</summary>
    public bool Bezel { get; init; } = true;

    /// <summary>The digit the decimal point sits under, counted from the left.</summary>
    public int DecimalDigit
    {
        get; init;
    }

    /// <summary>The bezel behind the digits, in any CSS colour value.</summary>
    public string? BackgroundColour
    {
        get; init;
    }

    /// <summary>The lit segments' colour as '#RRGGBB'; set together with <see cref="UnlitColour"/>, or null to take the <see cref="Style"/> preset.</summary>
    public string? LitColour
    {
        get; init;
    }

    /// <summary>The unlit segments' colour as '#RRGGBB'; set together with <see cref="LitColour"/>.</summary>
    public string? UnlitColour
    {
        get; init;
    }

    /// <summary>The colour preset used when <see cref="LitColour"/> and <see cref="UnlitColour"/> are null.</summary>
    public SegmentLedStyle Style
    {
        // Colours gives the ("#FF3B1E", "#3A1410") pair for any value it does not name, including
        // one cast from an undefined number.
        get; init;
    }

    /// <summary>The text drawn in place of the value.</summary>
    public string? Placeholder
    {
        get; init;
    }

    /// <summary>Overrides the digit height, in canvas points.</summary>
    public double? FontSize
    {
        get; init;
    }

    /// <summary>Overrides the font the digits take, in any font-family value.</summary>
    public string? FontFamily
    {
        get; init;
    }

    /// <summary>The space between each digit, in points.</summary>
    public int? CharacterSpacing
    {
        get; init;
    }

    /// <summary>The colour the bezel's ring is drawn in.</summary>
    public string? BorderColour
    {
        get; init;
    }

    /// <summary>The bezel's corner radius, in points.</summary>
    public double? CornerRadius
    {
        get; init;
    }
}

/// <summary>
/// Decides which buttons list with the machine's sensors and switches.
/// </summary>
public static class ServiceSwitchList
{
    /// <summary>Whether a button lists with the machine's sensors and switches rather than on the stage.</summary>
    /// <param name="hiddenInPlay">Whether the button's behaviour lists its channels on the service page only.</param>
    public static bool Lists(ButtonElement element, bool hiddenInPlay)
    {
        ArgumentNullException.ThrowIfNull(element);
        // A toggle always lists. A momentary control lists only when its behaviour is hidden in
        // play, and a coin or note button never lists unless it toggles.
        return element.Toggle || (hiddenInPlay && IsMomentaryControl(element));
    }

    /// <summary>Whether a button is a momentary control: a sensor input, coin channels aside.</summary>
    public static bool IsMomentaryControl(ButtonElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Any coin or note channel, by count or by pence, disqualifies the button, so setting one
        // of the four keeps it off the switch list unless it toggles.
        return !element.Toggle
            && element.Coin is null
            && element.CoinPence is null
            && element.Note is null
            && element.NotePence is null;
    }
}
