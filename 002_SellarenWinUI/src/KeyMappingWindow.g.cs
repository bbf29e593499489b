using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT;

namespace Sellaren.WinUI;

/// <summary>
/// What the XAML compiler generates from KeyMappingWindow.xaml: the named elements, InitializeComponent, and
/// Connect, which the loader calls for each element that carries a connection id (ids run in document order).
/// </summary>
partial class KeyMappingWindow : Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private TextBlock StatusText;
    private TextBlock SubtitleText;
    private StackPanel RowHost;

    private bool _contentLoaded;

    /// <summary>Loads KeyMappingWindow.xaml into this window once.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        Application.LoadComponent(this, new System.Uri("ms-appx:///KeyMappingWindow.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
    }

    public void Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
        case 2:
            StatusText = target.As<TextBlock>();
            break;
        case 3:
            SubtitleText = target.As<TextBlock>();
            break;
        case 4:
            RowHost = target.As<StackPanel>();
            break;
        }
        this._contentLoaded = true;
    }

    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;
}
