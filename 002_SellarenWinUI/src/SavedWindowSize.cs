namespace Sellaren.WinUI;

/// <summary>A persisted window size.</summary>
public sealed class SavedWindowSize
{
    /// <summary>
    /// Public setters and the implicit parameterless constructor let System.Text.Json populate it.
    /// </summary>
    public int Width { get; set; }
    public int Height { get; set; }
}
