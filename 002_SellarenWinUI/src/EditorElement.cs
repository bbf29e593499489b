using CommunityToolkit.Mvvm.ComponentModel;
using Sellaren.Layout;
using Sellaren.Layout.Editing;

namespace Sellaren.WinUI;

/// <summary>
/// One element of the open layout as the designer holds it: its record, and the frame the designer
/// moves and names, kept apart from the record until <see cref="ToRecord"/> folds them back in.
/// </summary>
/// <remarks>
/// The frame (bounds, name, lock and play-mode hiding) changes with every drag and is announced
/// through <see cref="ObservableObject.PropertyChanged"/>; the record changes only by whole
/// replacement, so setting <see cref="Source"/> leaves the frame where it is.
/// </remarks>
public sealed class EditorElement : ObservableObject
{
    private double _x;
    private double _y;
    private double _width;
    private double _height;
    private string? _name;
    private bool _isLocked;
    private bool _hideInViewMode;
    private bool _isVisible = true;
    private bool _inFocus = true;

    public EditorElement(LayoutElement source)
    {
        Source = source;
        _x = source.X;
        _y = source.Y;
        _width = source.Width;
        _height = source.Height;
        _name = source.Name;
        _isLocked = source.Locked == true;
        _hideInViewMode = source.HideInViewMode;
    }

    /// <summary>The element's record; its own bounds and name are stale once the frame moves.</summary>
    public LayoutElement Source { get; set; }

    public string Id => Source.Id;

    /// <summary>The kind of element, as the editor names it ("Lamp", "Band").</summary>
    public string TypeName => ElementDescription.Kind(Source);

    public double X { get => _x; set => SetProperty(ref _x, value); }

    public double Y { get => _y; set => SetProperty(ref _y, value); }

    public double Width { get => _width; set => SetProperty(ref _width, value); }

    public double Height { get => _height; set => SetProperty(ref _height, value); }

    public string? Name { get => _name; set => SetProperty(ref _name, value); }

    public bool IsLocked { get => _isLocked; set => SetProperty(ref _isLocked, value); }

    public bool HideInViewMode { get => _hideInViewMode; set => SetProperty(ref _hideInViewMode, value); }

    /// <summary>Designer only: a hidden element is neither drawn nor grabbed, and is still saved.</summary>
    public bool IsVisible { get => _isVisible; set => SetProperty(ref _isVisible, value); }

    /// <summary>Designer only: whether the element belongs to the machine the designer is focused on.</summary>
    public bool InFocus { get => _inFocus; set => SetProperty(ref _inFocus, value); }

    /// <summary>The record as it now stands: the source with the frame folded back in.</summary>
    public LayoutElement ToRecord() => Source with
    {
        X = X,
        Y = Y,
        Width = Width,
        Height = Height,
        Name = Name,
        // An unlocked element writes no lock at all.
        Locked = IsLocked ? true : null,
        HideInViewMode = HideInViewMode,
    };
}
