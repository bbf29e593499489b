/*
 * Shows the win bank as a row of segment digits built from the Electrocoin board's strobe bytes,
 * with an optional caption. Update skips frames whose strobes and decimal position match the last
 * ones drawn. On its first real frame it builds the digit views, and after that it updates them in
 * place by index.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sellaren.Cabinet;
using Sellaren.Cabinet.Boards.Electrocoin;
using Sellaren.WinUI.Rendering;

namespace Sellaren.WinUI.Controls;

public sealed partial class WinBankPanel : UserControl
{
    private static readonly byte[] BlankDigits = new byte[4];
    private byte[]? _lastStrobes;
    private int _lastDecimalDigit = -1;
    public WinBankPanel() { InitializeComponent(); ShowCaption = true; }
    public int GlowIntensity { get; set; }

    public bool ShowCaption { get => Caption?.Visibility == Visibility.Visible; set { if (Caption is not null && value) Caption.Visibility = Visibility.Visible; else if (Caption is not null) Caption.Visibility = Visibility.Collapsed; } }

    /// <summary>
    /// Blank or whitespace text falls back to "WIN".
    /// </summary>
    public string? CaptionText { get => Caption?.Text; set { if (Caption is not null) Caption.Text = string.IsNullOrWhiteSpace(value) ? "WIN" : value; } }

    public void Update(CabinetFrame snapshot)
    {
        var electrocoin = snapshot.Electrocoin();
        var bytes = electrocoin?.Strobes ?? BlankDigits;
        var decimalDigit = electrocoin?.WinBankDecimalDigit ?? 1;
        // GlowIntensity is not part of this check, so a change to it alone appears only at the
        // next change of digits or decimal position.
        if (decimalDigit == _lastDecimalDigit && ByteArrayEquals(bytes, _lastStrobes)) return;
        // The comparison keeps its own copy, so a later change to the snapshot's array cannot
        // produce a false match.
        var copy = (byte[])bytes.Clone();

        // The order is reversed so the last strobe byte is drawn first, and decimalDigit counts
        // positions in this reversed order.
        var display = (byte[])copy.Clone(); Array.Reverse(display);
        var glow = GlowIntensity;
        if (_lastStrobes is null)
        {
            for (var i = 0; i < display.Length; i += 1)
                Digits.Children.Add(SegmentDigitView.Build(SegmentDigitViewModel.From(
                    display[i], i == decimalDigit, glow)));
        }
        else
        {
            // Children are reused by index, so the strobe count is expected to match the count
            // from the first frame.
            for (var i = 0; i < display.Length; i += 1)
                SegmentDigitView.Update(Digits.Children[i], SegmentDigitViewModel.From(
                    display[i], i == decimalDigit, glow));
        }
        _lastStrobes = copy;
        _lastDecimalDigit = decimalDigit;
    }

    private static bool ByteArrayEquals(byte[] a, byte[]? b)
    {
        if (b is null || a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i += 1) if (a[i] != b[i]) return false;
        return true;
    }
}
