using System.Text.Json.Serialization;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// A text label the layout itself draws -- the same idea as
/// <see cref="StaticImageElement"/>, but for a string the layout holds
/// directly instead of an image it references.
///
/// Colours use the layout's own "0xAARRGGBB" strings.
/// </summary>
public sealed record TextLabelElement : LayoutElement
{
    /// <summary>
    /// The text itself, copied verbatim.
    /// </summary>
    public string Text {
        get;
        init;
    } = "";

    /// <summary>
    /// The font size, in points, exactly as the layout gives it.
    /// </summary>
    public double FontSize {
        get;
        // 12 points applies only when the layout omits the field.
        init;
    } = 12;

    /// <summary>
    /// The text colour, verbatim from the layout -- "0xAARRGGBB", or
    /// null when the label names none.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string?Colour {
        get;
        init;
    }

    /// <summary>
    /// The typeface name, or null when the label names none.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string?FontFamily {
        get;
        init;
    }

    /// <summary>
    /// The font weight word the layout uses, or null for regular.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string?Weight {
        get;
        init;
    }


    /// <summary>
    /// Horizontal placement of the text relative to its layout box.
    /// </summary>
    public TextAlign Align {
        get;
        init;
    }

    /// <summary>
    /// Vertical placement of the text within its layout box.
    /// </summary>
    public VerticalTextAlign VerticalAlign {
        get;
        init;
    }

    /// <summary>
    /// Extra spacing between characters; zero for none.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int CharacterSpacing {
        // WhenWritingDefault omits zero and false. Reading the omitted field restores the same
        // default, so a round trip is stable.
        get;
        init;
    }

    /// <summary>
    /// Whether the text may wrap.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Wrap {
        get;
        init;
    }

    /// <summary>
    /// A solid background filled behind the text, or null for none.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string?BackgroundColour {
        get;
        init;
    }

    /// <summary>
    /// An outline stroked around the element's box, or null for none.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string?BorderColour {
        get;
        init;
    }

    /// <summary>
    /// The border's stroke width in layout design pixels, or zero for
    /// no border at all.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double BorderThickness {
        // A colour without thickness, or thickness without colour, draws no visible border.
        get;
        init;
    }

    /// <summary>
    /// The radius of the border's rounded corners in design pixels;
    /// zero is a plain square border.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double CornerRadius {
        get;
        init;
    }

    public override string ToString()
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append("TextLabelElement");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    protected override bool PrintMembers(
        System.Text.StringBuilder builder)
    {
        // Base members print first, followed by a separator only if any were printed.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Text = ");
        builder.Append((object)Text);
        builder.Append(", FontSize = ");
        // These numbers format with the current culture, so 12.5 may print as "12,5".
        builder.Append(FontSize.ToString());
        builder.Append(", Colour = ");
        builder.Append((object?)Colour);
        builder.Append(", FontFamily = ");
        builder.Append((object?)FontFamily);
        builder.Append(", Weight = ");
        builder.Append((object?)Weight);
        builder.Append(", Align = ");
        builder.Append(Align.ToString());
        builder.Append(", VerticalAlign = ");
        builder.Append(VerticalAlign.ToString());
        builder.Append(", CharacterSpacing = ");
        builder.Append(CharacterSpacing.ToString());
        builder.Append(", Wrap = ");
        builder.Append(Wrap.ToString());
        builder.Append(", BackgroundColour = ");
        builder.Append((object?)BackgroundColour);
        builder.Append(", BorderColour = ");
        builder.Append((object?)BorderColour);
        builder.Append(", BorderThickness = ");
        builder.Append(BorderThickness.ToString());
        builder.Append(", CornerRadius = ");
        builder.Append(CornerRadius.ToString());
        return true;
    }
}
