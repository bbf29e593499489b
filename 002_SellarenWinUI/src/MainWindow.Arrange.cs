/*
 * Receives the Arrange menu, layers list, guide snap and machine filter events bound to the window
 * and passes each, with its sender and arguments unchanged, to the same-named method on _designer.
 * The window keeps no state of its own for these actions, so any change to their behaviour belongs
 * on the designer side. A handler renamed here must also be renamed where the markup names it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Sellaren.WinUI;

/// <summary>
/// The Arrange menu and the designer's panels, which the markup wires to the window: each hands
/// its event to the layout designer, where the work is done.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Each Arrange handler is a one-line forward, so adding a menu item means a handler here and a
    /// same-named method on the designer.
    /// </summary>
    private void OnMenuArrangeBringToFront(object sender, RoutedEventArgs e) => _designer.OnMenuArrangeBringToFront(sender, e);
    private void OnMenuArrangeBringForward(object sender, RoutedEventArgs e) => _designer.OnMenuArrangeBringForward(sender, e);
    private void OnMenuArrangeSendBackward(object sender, RoutedEventArgs e) => _designer.OnMenuArrangeSendBackward(sender, e);
    private void OnMenuArrangeSendToBack(object sender, RoutedEventArgs e) => _designer.OnMenuArrangeSendToBack(sender, e);
    private void OnMenuArrangeMergeLamps(object sender, RoutedEventArgs e) => _designer.OnMenuArrangeMergeLamps(sender, e);
    private void OnMenuArrangeSplitLamp(object sender, RoutedEventArgs e) => _designer.OnMenuArrangeSplitLamp(sender, e);
    private void OnMenuArrangeMakeChaser(object sender, RoutedEventArgs e) => _designer.OnMenuArrangeMakeChaser(sender, e);
    private void OnMenuArrangeStopChasing(object sender, RoutedEventArgs e) => _designer.OnMenuArrangeStopChasing(sender, e);
    private void OnMenuArrangeDistributeHorizontally(object sender, RoutedEventArgs e) => _designer.OnMenuArrangeDistributeHorizontally(sender, e);
    private void OnMenuArrangeDistributeVertically(object sender, RoutedEventArgs e) => _designer.OnMenuArrangeDistributeVertically(sender, e);
    private void OnMenuArrangeAlignLeft(object sender, RoutedEventArgs e) => _designer.OnMenuArrangeAlignLeft(sender, e);
    private void OnMenuArrangeAlignCentre(object sender, RoutedEventArgs e) => _designer.OnMenuArrangeAlignCentre(sender, e);
    private void OnMenuArrangeAlignRight(object sender, RoutedEventArgs e) => _designer.OnMenuArrangeAlignRight(sender, e);
    private void OnMenuArrangeAlignTop(object sender, RoutedEventArgs e) => _designer.OnMenuArrangeAlignTop(sender, e);
    private void OnMenuArrangeAlignMiddle(object sender, RoutedEventArgs e) => _designer.OnMenuArrangeAlignMiddle(sender, e);
    private void OnMenuArrangeAlignBottom(object sender, RoutedEventArgs e) => _designer.OnMenuArrangeAlignBottom(sender, e);

    private void OnLayersDragStarting(object sender, DragItemsStartingEventArgs e) => _designer.OnLayersDragStarting(sender, e);

    /// <summary>
    /// Unlike the drag start handler, this one takes a ListViewBase sender, matching the typed
    /// DragItemsCompleted event of WinUI list views.
    /// </summary>
    private void OnLayersDragCompleted(ListViewBase sender, DragItemsCompletedEventArgs e) => _designer.OnLayersDragCompleted(sender, e);

    private void OnGuideSnapToggled(object sender, RoutedEventArgs e) => _designer.OnGuideSnapToggled(sender, e);

    /// <summary>
    /// The filter's SelectionChangedEventArgs reaches the designer untouched, so it sees the added
    /// and removed items itself.
    /// </summary>
    private void OnMachineFilterChanged(object sender, SelectionChangedEventArgs e) => _designer.OnMachineFilterChanged(sender, e);
}
