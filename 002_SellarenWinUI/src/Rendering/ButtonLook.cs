using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using Sellaren.Cabinet;
using Sellaren.Layout;
namespace Sellaren.WinUI.Rendering;

/// <summary>
/// Resolves and APPLIES a manifest button's explicit decoration: the state colours, the corner
/// radius, the font size and family, and the lit-state text. An unset value leaves the
/// component's own look.
/// </summary>
internal sealed class ButtonLook
{
    private ButtonLook(Brush? text, Brush? litText, Brush? border, double fontSize, double cornerRadius, string? fontFamily)
    {
        FontFamily = fontFamily;
        Text = text;
        LitText = litText;
        Border = border;
        FontSize = fontSize;
        CornerRadius = cornerRadius;
    }

    /// <summary>The state colours, or <see langword="null"/> where the button sets no explicit colour.</summary>
    public Brush? Text { get; }
    public Brush? LitText { get; }
    public Brush? Border { get; }

    /// <summary>The manifest's explicit font size in DIPs, or 0 when not set (the component's type size).</summary>
    public double FontSize { get; }
    public string? FontFamily { get; }

    /// <summary>The manifest's explicit corner radius in DIPs, or 0 when not set (the component's own corner).</summary>
    public double CornerRadius { get; }

    /// <summary>
    /// A size or radius of zero or less is stored as 0 to mean unset, and a blank family is stored
    /// as null. With FontSize 20, the secondary size is 17.
    /// </summary>
    public static ButtonLook From(ButtonElement element)
        => new(
            Parse(element.TextColour),
            Parse(element.LitTextColour),
            Parse(element.BorderColour),
            element.FontSize > 0 ? element.FontSize : 0,
            element.CornerRadius > 0 ? element.CornerRadius : 0,
            string.IsNullOrWhiteSpace(element.FontFamily) ? null : element.FontFamily);

    /// <summary>The corner radius the button's glow source uses — its own when set, else the fallback.</summary>
    public double BloomCorner(double fallback) => CornerRadius > 0 ? CornerRadius : fallback;

    /// <summary>The primary text size: the manifest's explicit point size when set, else the supplied fallback.</summary>
    public double PrimarySize(double fallback) => FontSize > 0 ? FontSize : fallback;

    /// <summary>The secondary text size: 0.85 of the manifest's explicit size when set, else the supplied fallback.</summary>
    public double SecondarySize(double fallback) => FontSize > 0 ? FontSize * 0.85 : fallback;

    /// <summary>
    /// Applies the manifest's corner radius and border colour to the button. The text styling
    /// is applied separately.
    /// </summary>
    public void ApplyTo(Button button)
    {
        // The manifest's explicit values override the local skin's component defaults.
        if (CornerRadius > 0)
            button.CornerRadius = new CornerRadius(CornerRadius);
        // Only an explicit border colour replaces the skin's border. Leaving it unset keeps the
        // skin's own border.
        if (Border is not null)
            button.BorderBrush = Border;
    }

    /// <summary>
    /// Switches the button's face text to <see cref="LitText"/> while the button's lamp is lit,
    /// restoring each line's own foreground when it goes out.
    /// </summary>
    public void WireLitText(Button button, ButtonElement element, List<Action<CabinetFrame>> updaters)
    {
        // Nothing is wired when there is no lit colour or no lamp.
        if (LitText is null || element.Lamp is not { } lamp)
            return;
        // A single TextBlock or a StackPanel of lines; lighting recolours every line.
        var lines = new List<TextBlock>();
        // Any other kind of content yields no lines, so the updater runs but changes nothing.
        if (button.Content is TextBlock single)
            lines.Add(single);
        else if (button.Content is StackPanel stack)
            lines.AddRange(stack.Children.OfType<TextBlock>());
        // The foregrounds are captured now. StyleLine has to run before this, or going out
        // restores the colour from before styling.
        var rest = lines.Select(line => line.Foreground).ToArray();
        // Starting at -1 makes the first frame always apply a colour.
        var last = -1;
        updaters.Add(snapshot =>
        {
            // Only a level of 1 or more counts as lit. Partial levels are treated as out.
            var level = snapshot.LampLevel(lamp) >= 1 ? 1 : 0;
            if (level == last)
                return;
            last = level;
            for (var i = 0; i < lines.Count; i++)
                lines[i].Foreground = level == 1 ? LitText : rest[i];
        });
    }

    /// <summary>
    /// The button's face legend: the primary line(s), then the manifest's sub-caption beneath them.
    /// </summary>
    public TextBlock FaceLegend(ButtonElement element, string primary)
    {
        // When FontBold is unset, the weight is SemiBold. The sub-caption shares the primary
        // line's size and weight.
        var text = new TextBlock
        {
            Text = string.IsNullOrEmpty(element.SubCaption) ? primary : primary + "\n" + element.SubCaption,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.WrapWholeWords,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = PrimarySize(14),
            FontWeight = element.FontBold switch { true => FontWeights.Bold, false => FontWeights.Normal, _ => FontWeights.SemiBold }
        };
        // This runs after FontWeight is set, because the family choice reads the weight.
        StyleLine(text);
        return text;
    }

    /// <summary>Applies the explicit colour and the sanctioned family to ONE face-legend line.</summary>
    public void StyleLine(TextBlock line)
    {
        // SemiBold (600) and Bold both select the bold variant of the family.
        if (FontFamily is not null)
            line.FontFamily = LayoutFont.Family(FontFamily, line.FontWeight.Weight >= 600);
        if (Text is not null)
            line.Foreground = Text;
    }

    /// <summary>Parses a hex colour to a brush, or <see langword="null"/> when unset.</summary>
    private static Brush? Parse(string? hex)
        => !string.IsNullOrWhiteSpace(hex) ? HexColor.Brush(hex!, Windows.UI.Color.FromArgb(255, 255, 255, 255)) : null;
}
