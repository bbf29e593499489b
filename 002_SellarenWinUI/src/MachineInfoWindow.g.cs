using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT;

namespace Sellaren.WinUI;

/// <summary>
/// What the XAML compiler generates from MachineInfoWindow.xaml: the named elements, InitializeComponent, and
/// Connect, which the loader calls for each element that carries a connection id (ids run in document order).
/// </summary>
partial class MachineInfoWindow : Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private Grid MachineProfileDetails;
    private TextBlock MachineInfoSubtitle;

    private bool _contentLoaded;

    /// <summary>Loads MachineInfoWindow.xaml into this window once.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        Application.LoadComponent(this, new System.Uri("ms-appx:///MachineInfoWindow.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
    }

    public void Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
        case 2:
            MachineProfileDetails = target.As<Grid>();
            break;
        case 3:
            MachineInfoSubtitle = target.As<TextBlock>();
            break;
        }
        this._contentLoaded = true;
    }

    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;
}
