namespace Sellaren.Layout.Editing;

/// <summary>The Win32 virtual-key codes a key capture is phrased in, named rather than left as the bare
/// numbers they travel as, together with the flags of a saved modifier set.</summary>
public static class VirtualKeys
{
    /// <summary>No modifier held.</summary>
    public const int NoModifiers = 0;
    /// <summary>The Control flag in a saved modifier set.</summary>
    public const int Control = 1;
    /// <summary>The Alt flag in a saved modifier set.</summary>
    public const int Menu = 2;
    /// <summary>The Shift flag in a saved modifier set.</summary>
    public const int Shift = 4;
    /// <summary>The Windows flag in a saved modifier set.</summary>
    public const int Windows = 8;

    /// <summary>
    /// Key codes and the modifier flags above are separate sets. Back and the Windows flag share
    /// the value 8, so the two must never be mixed.
    /// </summary>
    public const int Back = 8;
    public const int Tab = 9;
    public const int Enter = 13;
    public const int ShiftKey = 16;
    public const int ControlKey = 17;
    public const int MenuKey = 18;
    public const int Escape = 27;
    public const int Space = 32;
    public const int PageUp = 33;
    public const int PageDown = 34;
    public const int End = 35;
    public const int Home = 36;
    public const int Left = 37;
    public const int Up = 38;
    public const int Right = 39;
    public const int Down = 40;
    public const int Insert = 45;
    public const int Delete = 46;
    /// <summary>
    /// The digits are contiguous codes, so Number0 to Number9 bound a range check, as do NumberPad0
    /// to NumberPad9.
    /// </summary>
    public const int Number0 = 48;
    public const int Number9 = 57;
    /// <summary>
    /// Letter codes equal their uppercase character codes, for example A is 65.
    /// </summary>
    public const int A = 65;
    public const int C = 67;
    public const int D = 68;
    public const int G = 71;
    public const int M = 77;
    public const int N = 78;
    public const int O = 79;
    public const int P = 80;
    public const int Q = 81;
    public const int R = 82;
    public const int S = 83;
    public const int T = 84;
    public const int V = 86;
    public const int W = 87;
    public const int X = 88;
    public const int Y = 89;
    public const int Z = 90;
    public const int LeftWindows = 91;
    public const int RightWindows = 92;
    public const int NumberPad0 = 96;
    public const int NumberPad9 = 105;
    public const int Multiply = 106;
    public const int Add = 107;
    public const int Subtract = 109;
    public const int Decimal = 110;
    public const int Divide = 111;
    public const int F1 = 112;
    public const int F2 = 113;
    public const int F3 = 114;
    public const int F4 = 115;
    public const int F5 = 116;
    public const int F6 = 117;
    public const int F7 = 118;
    public const int F8 = 119;
    public const int F9 = 120;
    public const int F11 = 122;
    public const int F12 = 123;
    public const int F24 = 135;
    public const int Comma = 188;
    public const int OpenBracket = 219;
    public const int CloseBracket = 221;
    public const int LeftOfDigitRow = 192;

    /// <summary>The same codes and flags under the names the chord rules give them.</summary>
    public const int None = NoModifiers, Alt = Menu, Win = Windows;
    public const int D0 = Number0, D9 = Number9, NumPad0 = NumberPad0, NumPad9 = NumberPad9;
    public const int Oem3 = LeftOfDigitRow, Oem4 = OpenBracket, Oem6 = CloseBracket, OemComma = Comma;

    /// <summary>Whether a key is a modifier alone, so it cannot name a key on its own and the capture
    /// keeps waiting for the one that does.</summary>
    public static bool IsModifier(int key) => key is ShiftKey or ControlKey or MenuKey
        or LeftWindows or RightWindows
        or 160 or 161 or 162 or 163 or 164 or 165;
}
