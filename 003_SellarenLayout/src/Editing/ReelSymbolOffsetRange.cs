using System.Globalization;

namespace Sellaren.Layout.Editing;

/// <summary>
/// How the reel properties panel presents and clamps <see cref="ReelElement.SymbolOffsetY"/>.
///
/// The bound is the tool's reply about the board, not a property of the reel - which is why it
/// lives with the editing model's other presentation helpers rather than on the element.
/// </summary>
public static class ReelSymbolOffsetRange
{
    /// <summary>The header when the tool has no measured limit: the symbol offset with its sign meaning.</summary>
    public const string UnboundedHeader = "Symbol offset (down, fraction of a symbol)";

    /// <summary>
    /// The generic tooltip, shown as it is when the tool has measured no limit and with
    /// <see cref="Hint"/> appended when it has.
    /// </summary>
    public const string UnboundedToolTip = "Nudges the symbols up or down within the window to sit the bands on the win line. "
        + "Positive moves them down; one whole unit is one symbol. "
        + "Cosmetic only - it does not affect the reel motion or which symbol wins.";

    /// <summary><c>true</c> when the tool has measured a limit worth binding to.</summary>
    public static bool IsBounded(double? limit)
    {
        // Null, zero, negative and NaN all fail the "> 0" test; positive infinity passes it but
        // fails the finite test. An unbounded limit therefore never reaches the clamp.
        return limit is > 0 and var value && double.IsFinite(value);
    }

    /// <summary>The lowest value the slider and the numeric up-down may hold.</summary>
    /// <remarks>
    /// <paramref name="limit"/> is a symmetric half-band, so the two ends are exact complements.
    /// </remarks>
    public static double Minimum(double? limit)
    {
        // The limit is a half-band, so 0.5 gives a range of -0.5 to 0.5.
        return IsBounded(limit) ? -limit!.Value : double.NegativeInfinity;
    }

    /// <summary>The highest value the slider and the numeric up-down may hold.</summary>
    public static double Maximum(double? limit)
    {
        return IsBounded(limit) ? limit!.Value : double.PositiveInfinity;
    }

    /// <summary>
    /// Clamps a value read from anywhere - the property grid commits on Enter or when the grid
    /// closes, without going through the slider or the numeric up-down at all.
    /// </summary>
    public static double Clamp(double value, double? limit)
    {
        // With no limit the value passes through unchanged, whatever it is.
        return IsBounded(limit) ? Math.Clamp(value, Minimum(limit), Maximum(limit)) : value;
    }

    /// <summary>The label shown for the property, with the permitted range in it when there is one.</summary>
    public static string Header(double? limit)
    {
        if (!IsBounded(limit))
        {
            return UnboundedHeader;
        }

        // For a limit of 0.5 this reads "... fraction of a symbol, -0.5 to 0.5)".
        return $"Symbol offset (down, fraction of a symbol, {Format(-limit!.Value)} to {Format(limit.Value)})";
    }

    /// <summary>
    /// The tooltip shown for the property - the generic one with <see cref="Hint"/> appended when
    /// there is a range, so the two always agree on what the end of the track means.
    /// </summary>
    public static string ToolTip(double? limit)
    {
        // Both texts come from the same constant, so the bounded tooltip is the unbounded one with
        // the hint appended.
        return IsBounded(limit) ? $"{UnboundedToolTip} {Hint(limit)}" : UnboundedToolTip;
    }

    /// <summary>
    /// Why the range is this narrow, for the same numbers the header and tooltip already show - or
    /// nothing at all when the tool has not measured a limit.
    /// </summary>
    public static string? Hint(double? limit)
    {
        if (!IsBounded(limit))
        {
            return null;
        }

        return $"This board draws the offset only from {Format(-limit!.Value)} to {Format(limit.Value)}, "
            + "so a symbol never sits on the win line unless the machine has it there. "
            + "A band a whole symbol out is Band start (a scanned band picture), not this. "
            + "Every stop a fraction of a symbol out in play is the program's resting step, which wants measuring and fixing, not hiding here.";
    }

    /// <summary>
    /// A number as text inside a sentence, with at most two decimals, independent of the user's
    /// current culture.
    /// </summary>
    private static string Format(double value)
    {
        // The invariant culture always writes a point, so 0.5 never appears as "0,5" inside the
        // English text.
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
