using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT;

namespace Sellaren.WinUI.Controls;

/// <summary>
/// What the XAML compiler generates from CreditMeterPanel.xaml: the named elements, InitializeComponent, and
/// Connect, which the loader calls for each element that carries a connection id (ids run in document order).
/// </summary>
partial class CreditMeterPanel : UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private TextBlock Caption;
    private StackPanel Digits;

    private bool _contentLoaded;

    /// <summary>Loads CreditMeterPanel.xaml into this control once.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        Application.LoadComponent(this, new System.Uri("ms-appx:///Controls/CreditMeterPanel.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
    }

    public void Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
        case 2:
            Caption = target.As<TextBlock>();
            break;
        case 3:
            Digits = target.As<StackPanel>();
            break;
        }
        this._contentLoaded = true;
    }

    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;
}
