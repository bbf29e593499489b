using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Core.Boards.Electrocoin;

namespace Sellaren.WinUI;

/// <summary>
/// An Electrocoin cabinet's doors and keys: a latched switch for each operator switch the game
/// wires to an input line, each showing and setting the machine's own state.
/// </summary>
internal sealed class OperatorSwitchesWindow : Window
{
    public OperatorSwitchesWindow(ElectrocoinCabinet cabinet)
    {
        ArgumentNullException.ThrowIfNull(cabinet);
        Title = "Doors and keys";
        var panel = new StackPanel { Spacing = 8, Padding = new Thickness(20) };
        foreach (var which in Enum.GetValues<OperatorSwitch>())
        {
            // A switch the game has no line for is not offered.
            if (cabinet.OperatorSwitches.LineFor(which) is null)
                continue;
            var toggle = new ToggleSwitch { Header = Label(which), IsOn = cabinet.GetOperatorSwitch(which), OnContent = "On", OffContent = "Off" };
            toggle.Toggled += (_, _) => cabinet.SetOperatorSwitch(which, toggle.IsOn);
            panel.Children.Add(toggle);
        }
        panel.Children.Add(new TextBlock
        {
            Text = "These latch, like the switches inside the cabinet: what is set here stays set until it is cleared. Hold Test through a reset to reach the game's test mode.",
            TextWrapping = TextWrapping.Wrap, Opacity = 0.75, FontSize = 12,
        });
        Content = new ScrollViewer { Content = panel };
        SellarenWindowChrome.TryApplyMica(this);
        AppWindow.Resize(new Windows.Graphics.SizeInt32(380, 360));
        WindowPlacement.CenterOnOwner(this, MainWindow.Instance);
    }

    private static string Label(OperatorSwitch which) => which switch
    {
        OperatorSwitch.TestMode => "Test",
        OperatorSwitch.Refill => "Refill key",
        OperatorSwitch.CashDoor => "Cash door",
        _ => which.ToString(),
    };
}
