namespace Sellaren.WinUI;

/// <summary>
/// The chords the kiosk answers on its own, stated by hand rather than derived from the
/// loaded cabinets. Capture must not offer these, or a binding would collide with the kiosk.
/// </summary>
public static class KioskChords
{
    /// <summary>Ctrl, as a modifier bit.</summary>
    public const int Control = 1;

    /// <summary>Shift, as a modifier bit.</summary>
    public const int Shift = 4;

    /// <summary>P.</summary>
    private const int KeyP = 80;

    /// <summary>Q.</summary>
    private const int KeyQ = 81;

    /// <summary>R.</summary>
    private const int KeyR = 82;

    /// <summary>G.</summary>
    private const int KeyG = 71;

    /// <summary>Escape.</summary>
    private const int KeyEscape = 27;

    /// <summary>Whether <paramref name="key"/> and <paramref name="modifiers"/> are a chord the kiosk itself
    /// already answers. See <see cref="Live"/>.</summary>
    public static bool IsLive(int key, int modifiers) => Live.Contains((key, modifiers));

    /// <summary>The chords the kiosk answers on its own: Ctrl+P, Ctrl+Shift+R, Ctrl+Shift+Q,
    /// Ctrl+Shift+G and Escape.</summary>
    public static IReadOnlySet<(int Key, int Modifiers)> Live { get; } = new HashSet<(int, int)>
    {
        (KeyP, Control),
        (KeyR, Control | Shift),
        (KeyQ, Control | Shift),
        (KeyG, Control | Shift),
        (KeyEscape, 0),
    };
}
