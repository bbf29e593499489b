/*
 * Shows a cabinet's credit or bank balance as text inside a non-hit-testable Border. The
 * constructor builds the TextBlock and Border once from the element's colours, alignment, font and
 * border settings. Each call to Update reads one pence value off the frame, formats it through
 * Pounds with the frame's currency, and writes it to the TextBlock. The formatted string is cached
 * in _last so an unchanged amount causes no write.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sellaren.Cabinet;
using Sellaren.Core.Money;
using Sellaren.Layout;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// A money readout (<c>window</c> mode): credit or bank off the frame, rendered through
/// <see cref="MoneyText.Amount"/>; no value is a blank readout. Updates re-render only on change.
/// </summary>
internal sealed class MoneyReadoutVisual : IBoardVisual
{
    private static readonly Windows.UI.Color DefaultText = Windows.UI.Color.FromArgb(0xff, 0xf0, 0xb4, 0x29);

    private readonly MoneyReadoutElement _element;
    private readonly TextBlock _text;
    /// <summary>
    /// The last text written by Update; null until the first call, so that call always writes, even
    /// when the result is an empty string.
    /// </summary>
    private string? _last;

    public MoneyReadoutVisual(MoneyReadoutElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        _element = element;
        // The source name ("BANK" or "CREDIT") is placeholder text that stays until the first
        // Update replaces it.
        _text = new TextBlock
        {
            Text = element.Source == MoneyReadoutSource.Bank ? "BANK" : "CREDIT",
            FontSize = element.FontSize,
            Foreground = HexColor.Brush(element.Colour, DefaultText),
            TextAlignment = element.Align switch
            {
                TextAlign.Center => Microsoft.UI.Xaml.TextAlignment.Center,
                TextAlign.Right => Microsoft.UI.Xaml.TextAlignment.Right,
                _ => Microsoft.UI.Xaml.TextAlignment.Left,
            },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The font is set only when the element names one; otherwise the TextBlock keeps its
        // default font, unlike the meter's Consolas fallback.
        if (!string.IsNullOrEmpty(element.FontFamily)) _text.FontFamily = LayoutFont.Family(element.FontFamily);
        Visual = new Border
        {
            Background = element.BackgroundColour == null
                ? null
                : HexColor.Brush(element.BackgroundColour, Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            BorderBrush = element.BorderColour == null
                ? null
                : HexColor.Brush(element.BorderColour, Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            BorderThickness = new Thickness(element.BorderThickness),
            CornerRadius = new CornerRadius(element.CornerRadius),
            IsHitTestVisible = false,
            Child = _text,
        };
        // The TextBlock carries the accessible name; the Border is a plain container.
        AutomationProperties.SetName(_text, element.Name ?? "Cabinet money readout");
    }

    public FrameworkElement Visual { get; }

    public void Update(CabinetFrame frame)
    {
        // Any source other than Bank reads the credit; a null from the frame means no value is
        // known.
        int? value = _element.Source == MoneyReadoutSource.Bank ? frame.BankPence : frame.CreditPence;
        // A null amount becomes an empty string, which blanks the readout rather than showing
        // zero.
        string text = value is { } pence ? Pounds(pence, frame.Currency) : string.Empty;
        // An ordinal compare of the formatted text means a new amount that formats the same, or a
        // currency change that formats the same, skips the write.
        if (string.Equals(text, _last, StringComparison.Ordinal)) return;
        _last = text;
        _text.Text = text;
    }

    /// <summary>
    /// The readout text: the amount as <c>MoneyText.Amount(pence, currency, false)</c> renders it.
    /// </summary>
    internal static string Pounds(int pence, MoneyCurrency currency = MoneyCurrency.GBP)
        => MoneyText.Amount(pence, currency, false);
}
