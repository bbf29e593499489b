namespace Sellaren.Layout.Editing;

/// <summary>What an element cut from the cabinet photo becomes.</summary>
public enum ExtractedKind
{
    Lamp,
    Button,
    /// <summary>Several lamps at once.</summary>
    Lamps,
    Screen,
    /// <summary>The machine's name plate.</summary>
    Identity,
}
