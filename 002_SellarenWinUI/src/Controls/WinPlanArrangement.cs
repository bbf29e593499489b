namespace Sellaren.WinUI.Controls;

/// <summary>How the win plan panel lays out its rows, as the emulated page has them.</summary>
public enum WinPlanArrangement
{
    /// <summary>One row under another.</summary>
    Stack,

    /// <summary>Two rows side by side over one centred row.</summary>
    Pyramid,

    /// <summary>Two by two.</summary>
    Grid,
}
