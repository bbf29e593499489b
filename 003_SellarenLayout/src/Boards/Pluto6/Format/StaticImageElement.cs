using System.Text.Json.Serialization;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// A static bitmap the layout itself draws.
/// </summary>
public sealed record StaticImageElement : LayoutElement
{
    /// <summary>The image reference, or null for none.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string?Image {
        // A null image is left out when writing, so absent and null read back the same.
        get;
        init;
    }

    /// <summary>
    /// How the image is sized into its layout box.
    /// </summary>
    public ImageFit Fit {
        get;
        init;
    }

    public override string ToString()
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append("StaticImageElement");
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
        // Base members print first. The separator is added only when the base printed something.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Image = ");
        builder.Append((object?)Image);
        builder.Append(", Fit = ");
        builder.Append(Fit.ToString());
        return true;
    }
}
