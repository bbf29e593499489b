using Sellaren.Core.Buttons;

namespace Sellaren.Layout.Import;

/// <summary>The key a layout's start button is pressed by: the space bar.</summary>
public static class StandardStartKey
{
    /// <summary>The space bar's key code.</summary>
    public const int Key = ' ';

    /// <summary>
    /// Gives the space bar to the first unkeyed start button, where no element holds it yet: the button
    /// wired to <paramref name="startInput"/>, or with none known, the first button that is the cabinet's
    /// Start. The array is changed in place and returned.
    /// </summary>
    public static LayoutElement[] Settle(LayoutElement[] elements, int? startInput) =>
        Settle(elements, startInput is { } input
            ? b => b.Input == input.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : b => b.Button == CabinetButton.Start);

    /// <summary>
    /// Gives the space bar to the first unkeyed button <paramref name="isStart"/> picks (with none given,
    /// the first that is the cabinet's Start), where no element holds it yet. The array is changed in
    /// place and returned.
    /// </summary>
    public static LayoutElement[] Settle(LayoutElement[] elements, Func<ButtonElement, bool>? isStart)
    {
        ArgumentNullException.ThrowIfNull(elements);
        isStart ??= b => b.Button == CabinetButton.Start;
        if (elements.OfType<ButtonElement>().Any(b => b.Key is { Key: Key, Modifiers: 0 }))
        {
            return elements;
        }

        int at = Array.FindIndex(elements, e => e is ButtonElement { Key: null } b && isStart(b));
        if (at >= 0)
        {
            elements[at] = ((ButtonElement)elements[at]) with { Key = new KeyChord(Key) };
        }

        return elements;
    }
}
