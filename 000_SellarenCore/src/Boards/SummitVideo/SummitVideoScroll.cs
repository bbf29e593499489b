namespace Sellaren.Core.Boards.SummitVideo;

/// <summary>How a Summit video board scrolls its character screen.</summary>
public enum SummitVideoScroll
{
    /// <summary>The screen stands still.</summary>
    None,

    /// <summary>The screen scrolls sideways.</summary>
    Horizontal,

    /// <summary>The screen scrolls up and down.</summary>
    Vertical,
}
