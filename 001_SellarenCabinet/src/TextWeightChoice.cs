using Sellaren.Layout;

namespace Sellaren.Cabinet;

/// <summary>The weights of a text label, by their store words.</summary>
public static class TextWeightChoice
{
    public const string Normal = "Normal";
    public const string Bold = "Bold";
    public const string Heavy = "Heavy";

    /// <summary>Why the third word exists, where the second one appears.</summary>
    public const string Hint = "Bold is the weight the old Bold box drew. Heavy is heavier still.";

    public static IReadOnlyList<string> LabelChoices { get; } = [Normal, Bold, Heavy];
    /// <summary>
    /// Price-of-play fields carry only a flag, so they offer no Heavy.
    /// </summary>
    public static IReadOnlyList<string> PriceOfPlayChoices { get; } = [Normal, Bold];

    /// <summary>Which choice a label's weight facts amount to.</summary>
    public static string Of(TextLabelElement label)
    {
        // The store word sits one step below the style's name: SemiBold reads as Bold, Bold reads
        // as Heavy, and anything else reads as Normal.
        return LabelStyle.WeightOf(label) switch
        {
            LabelStyle.LabelWeight.SemiBold => Bold,
            LabelStyle.LabelWeight.Bold => Heavy,
            _ => Normal,
        };
    }

    /// <summary>Which choice a price-of-play field's flag amounts to.</summary>
    public static string Of(PriceOfPlayElement price)
    {
        ArgumentNullException.ThrowIfNull(price);
        return price.Bold ? Bold : Normal;
    }

    /// <summary>
    /// A label made to carry a choice. Writes
    /// <see cref="TextLabelElement.Bold"/> too, not merely the weight
    /// string, so the flag stays in step with the choice.
    /// </summary>
    public static TextLabelElement Apply(TextLabelElement label, string choice)
    {
        ArgumentNullException.ThrowIfNull(label);
        // Matching is exact and case-sensitive. Any other word, null included, clears both the
        // flag and the weight.
        return choice switch
        {
            Heavy => label with { Bold = true, Weight = "bold" },
            Bold => label with { Bold = true, Weight = null },
            _ => label with { Bold = false, Weight = null },
        };
    }

    public static PriceOfPlayElement Apply(PriceOfPlayElement price, string choice)
    {
        ArgumentNullException.ThrowIfNull(price);
        // Heavy collapses to the flag alone, so a price field given Heavy reads back through Of as
        // Bold.
        return price with { Bold = choice == Bold || choice == Heavy };
    }
}
