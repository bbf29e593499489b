namespace Sellaren.Layout;

/// <summary>Which way a reel's symbols run. <see cref="Right"/> is a horizontal reel.</summary>
public enum ReelOrientation
{
    Vertical,
    Horizontal,
    Right = Horizontal,
}
