/*
 * Exposes a XAML element alongside an Update method taking a CabinetFrame.
 */
using Microsoft.UI.Xaml;
using Sellaren.Cabinet;

namespace Sellaren.WinUI.Rendering;

public interface IBoardVisual
{
    FrameworkElement Visual { get; }
    void Update(CabinetFrame frame);
}
