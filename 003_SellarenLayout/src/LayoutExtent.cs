namespace Sellaren.Layout;

/// <summary>A rectangle by its edges, in canvas coordinates.</summary>
public readonly record struct LayoutExtent(double Left, double Top, double Right, double Bottom)
{
    public double Width => Right - Left;

    public double Height => Bottom - Top;
}
