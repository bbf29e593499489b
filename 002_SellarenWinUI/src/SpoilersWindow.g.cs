using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT;

namespace Sellaren.WinUI;

/// <summary>
/// What the XAML compiler generates from SpoilersWindow.xaml: the named elements, InitializeComponent, and
/// Connect, which the loader calls for each element that carries a connection id (ids run in document order).
/// </summary>
partial class SpoilersWindow : Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private TextBlock RibbonText;
    private TextBlock NotPinnedText;
    private Grid CompensatorGrid;
    private TextBlock PayoutVsTargetText;
    private TextBlock LedgerText;
    private TextBlock JackpotCountdownText;
    private TextBlock SmallWinCountdownText;
    private TextBlock TemperatureText;
    private TextBlock MoodText;
    private TextBlock MoodCaption;
    private TextBlock IntentText;
    private TextBlock RecentWinsText;
    private TextBlock CurrentRunText;
    private TextBlock LongestLossText;

    private bool _contentLoaded;

    /// <summary>Loads SpoilersWindow.xaml into this window once.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        Application.LoadComponent(this, new System.Uri("ms-appx:///SpoilersWindow.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
    }

    public void Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
        case 2:
            RibbonText = target.As<TextBlock>();
            break;
        case 3:
            NotPinnedText = target.As<TextBlock>();
            break;
        case 4:
            CompensatorGrid = target.As<Grid>();
            break;
        case 5:
            PayoutVsTargetText = target.As<TextBlock>();
            break;
        case 6:
            LedgerText = target.As<TextBlock>();
            break;
        case 7:
            JackpotCountdownText = target.As<TextBlock>();
            break;
        case 8:
            SmallWinCountdownText = target.As<TextBlock>();
            break;
        case 9:
            TemperatureText = target.As<TextBlock>();
            break;
        case 10:
            MoodText = target.As<TextBlock>();
            break;
        case 11:
            MoodCaption = target.As<TextBlock>();
            break;
        case 12:
            IntentText = target.As<TextBlock>();
            break;
        case 13:
            RecentWinsText = target.As<TextBlock>();
            break;
        case 14:
            CurrentRunText = target.As<TextBlock>();
            break;
        case 15:
            LongestLossText = target.As<TextBlock>();
            break;
        }
        this._contentLoaded = true;
    }

    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;
}
