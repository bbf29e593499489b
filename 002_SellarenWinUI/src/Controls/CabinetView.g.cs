using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT;

namespace Sellaren.WinUI.Controls;

/// <summary>
/// What the XAML compiler generates from CabinetView.xaml: the named elements, InitializeComponent, and
/// Connect, which the loader calls for each element that carries a connection id (ids run in document order).
/// </summary>
partial class CabinetView : UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private Grid ContentRoot;
    private global::Microsoft.UI.Xaml.Media.CompositeTransform ZoomTransform;
    private Canvas CabinetCanvas;
    private Canvas GlowOverlay;
    private Canvas EditOverlay;
    private Canvas PlayResizeOverlay;

    private bool _contentLoaded;

    /// <summary>Loads CabinetView.xaml into this control once.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        Application.LoadComponent(this, new System.Uri("ms-appx:///Controls/CabinetView.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
    }

    public void Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
        case 2:
            ContentRoot = target.As<Grid>();
            break;
        case 3:
            ZoomTransform = target.As<global::Microsoft.UI.Xaml.Media.CompositeTransform>();
            break;
        case 4:
            CabinetCanvas = target.As<Canvas>();
            break;
        case 5:
            GlowOverlay = target.As<Canvas>();
            break;
        case 6:
            EditOverlay = target.As<Canvas>();
            break;
        case 7:
            PlayResizeOverlay = target.As<Canvas>();
            break;
        }
        this._contentLoaded = true;
    }

    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;
}
