/*
 * Shows a two-digit credit readout taken from a cabinet snapshot. Each Update reads the column
 * bytes from the snapshot's Electrocoin state, builds two seven-segment digit views on the first
 * call, and afterwards refills those same views only when column 0 or 1 has changed. The glow
 * intensity set before that first call decides whether the digits get a glow layer at all, since
 * later calls only restyle what was built.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Sellaren.Cabinet;
using Sellaren.Cabinet.Boards.Electrocoin;
using Sellaren.WinUI.Rendering;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Sellaren.WinUI.Controls;

/// <summary>
/// Two seven-segment digits showing the first two columns of a board's credit display, with an optional caption above.
/// The digits are built on the first update and updated in place afterwards, only when a column's value changes.
/// </summary>
public sealed partial class CreditMeterPanel : UserControl
{
    /// <summary>
    /// Four zero bytes, used when the snapshot has no Electrocoin part, so both displayed columns
    /// then read as 0.
    /// </summary>
    private static readonly Byte[] BlankDigits = new Byte[4];

    private Byte _lastCol0, _lastCol1;
    private Boolean _hasCols;

    public CreditMeterPanel()
    {
        this.InitializeComponent();
        // Set after InitializeComponent, because both caption setters do nothing while Caption is
        // still null.
        this.ShowCaption = true;
    }

    public Int32 GlowIntensity { get; set; }

    public Boolean ShowCaption
    {
        get => Caption?.Visibility == Visibility.Visible;
        set
        {
            if (Caption is not null)
            {
                Caption.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    public String? CaptionText
    {
        get => Caption?.Text;
        set
        {
            if (Caption is not null)
            {
                // A null, empty or blank value falls back to the default caption "CREDIT".
                Caption.Text = String.IsNullOrWhiteSpace(value) ? "CREDIT" : value;
            }
        }
    }

    public void Update(CabinetFrame snapshot)
    {
        Byte[] columns = ElectrocoinFrameAccess.Electrocoin(snapshot)?.Columns ?? BlankDigits;
        // Repeated snapshots with unchanged columns return here. A change to GlowIntensity alone
        // does not pass this check.
        if (_hasCols && columns[0] == _lastCol0 && columns[1] == _lastCol1)
        {
            return;
        }

        Int32 glow = GlowIntensity;
        if (!_hasCols)
        {
            // Column 1 is added first, so it becomes Children[0]. The update branch below depends
            // on this order.
            Digits.Children.Add(SegmentDigitView.Build(SegmentDigitViewModel.From(columns[1], glow)));
            Digits.Children.Add(SegmentDigitView.Build(SegmentDigitViewModel.From(columns[0], glow)));
        }
        else
        {
            SegmentDigitView.Update(Digits.Children[0], SegmentDigitViewModel.From(columns[1], glow));
            SegmentDigitView.Update(Digits.Children[1], SegmentDigitViewModel.From(columns[0], glow));
        }

        _lastCol0 = columns[0];
        _lastCol1 = columns[1];
        _hasCols = true;
    }
}
