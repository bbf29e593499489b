using System.Runtime.InteropServices;

using Microsoft.UI.Input;

using Sellaren.Layout;
using Sellaren.Layout.Editing;

using Windows.System;
using Windows.UI.Core;

namespace Sellaren.WinUI;

/// <summary>
/// Capture-side WinUI glue for <see cref="KeyChordRules"/>. Lives in Sellaren.WinUI because
/// it touches <c>GetKeyStateForCurrentThread</c>, <c>MapVirtualKey</c>, and
/// <c>Windows.System.VirtualKey</c> — none of which the portable rules assembly will
/// reference. The VK and modifier mask the rules work with are the same raw integers
/// Windows sends, so the cast is no more than a documentation cost.
/// </summary>
internal static class KeyChordInput
{
    /// <summary>
    /// Map type 2 asks MapVirtualKey for the unshifted character a virtual key produces, or zero
    /// when the key produces none.
    /// </summary>
    private const uint MapVkToChar = 2;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint MapVirtualKey(uint uCode, uint uMapType);

    /// <summary>Whether the chord is reserved;
    /// see <see cref="KeyChordRules.IsReserved(int, int, IReadOnlyCollection{KeyChordRules.Chord})"/>.</summary>
    public static bool IsReservedChord(VirtualKey key, VirtualKeyModifiers modifiers)
    {
        return KeyChordRules.IsReserved((int)key, (int)modifiers);
    }

    public static KeyChordCaptureOutcome Classify(
        VirtualKey key,
        out VirtualKeyModifiers modifiers,
        out KeyChord? chord,
        out string? conflictLabel,
        Func<VirtualKey, VirtualKeyModifiers, string?> findConflictLabel,
        IReadOnlyCollection<KeyChordRules.Chord>? boardReserved = null)
    {
        // The out modifiers are always set, whatever the outcome, so the caller can describe a
        // Reserved chord.
        modifiers = CurrentModifiers();
        return KeyChordRules.Classify(
            (int)key,
            (int)modifiers,
            (k, m) => findConflictLabel((VirtualKey)k, (VirtualKeyModifiers)m),
            out chord,
            out conflictLabel,
            boardReserved);
    }

    /// <summary>
    /// Both the generic and the left/right codes are listed, so a modifier press matches whichever
    /// form the event reports.
    /// </summary>
    public static bool IsModifierKey(VirtualKey key)
    {
        return key is VirtualKey.Control
            or VirtualKey.Shift
            or VirtualKey.Menu
            or VirtualKey.LeftWindows
            or VirtualKey.RightWindows
            or VirtualKey.LeftControl
            or VirtualKey.RightControl
            or VirtualKey.LeftShift
            or VirtualKey.RightShift
            or VirtualKey.LeftMenu
            or VirtualKey.RightMenu;
    }

    /// <summary>From actual key state rather than the event's flags, so the
    /// left/right distinction never matters and no mask can be mistranslated.</summary>
    public static VirtualKeyModifiers CurrentModifiers()
    {
        var m = VirtualKeyModifiers.None;
        if (IsDown(VirtualKey.Control))
            m |= VirtualKeyModifiers.Control;
        if (IsDown(VirtualKey.Menu))
            m |= VirtualKeyModifiers.Menu;
        if (IsDown(VirtualKey.Shift))
            m |= VirtualKeyModifiers.Shift;
        // There is no single Windows key code to test, so either side sets the flag.
        if (IsDown(VirtualKey.LeftWindows) || IsDown(VirtualKey.RightWindows))
            m |= VirtualKeyModifiers.Windows;
        return m;
    }

    private static bool IsDown(VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    /// <summary>Human-readable, e.g. "Ctrl+Shift+V". "(none)" for no chord.</summary>
    public static string DescribeChord(KeyChord? chord)
    {
        return chord != null ? DescribeChord((VirtualKey)chord.Key, (VirtualKeyModifiers)chord.Modifiers) : "(none)";
    }

    public static string DescribeChord(VirtualKey key, VirtualKeyModifiers modifiers)
    {
        return KeyChordRules.Describe((int)key, (int)modifiers, code => OemKeyName((VirtualKey)code));
    }

    public static string KeyName(VirtualKey key) => KeyChordRules.KeyName((int)key, code => OemKeyName((VirtualKey)code));

    /// <summary>OEM keys (semicolon, apostrophe, brackets, comma, period, backslash,
    /// backtick, minus, equals) have no fixed name — ask Windows what character the key
    /// produces on the running layout, falling back to the key's own name.</summary>
    private static string OemKeyName(VirtualKey key)
    {
        // A dead key comes back with its top bit set. Masking to 15 bits keeps the character, so
        // an accent key still gets a name.
        var character = (char)(MapVirtualKey((uint)key, MapVkToChar) & 0x7FFF);
        // Zero (no character), space and control characters make no usable name, so these fall
        // back to the VirtualKey enum name.
        return character > ' ' ? character.ToString() : key.ToString();
    }
}
