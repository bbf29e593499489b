namespace Sellaren.Core.Boards.Astra.Binding;

/// <summary>The Astra alpha display as an FML record describes it: its cells and its colour slots.</summary>
public static class AstraAlphaDisplay
{
    /// <summary>The display's character cells.</summary>
    public const uint Digits = 16;

    /// <summary>The record's colour slot of the lit segments.</summary>
    public const int GlowSlot = 4;

    /// <summary>The record's colour slot of the glass.</summary>
    public const int GlassSlot = 6;
}
