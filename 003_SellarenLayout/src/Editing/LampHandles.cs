namespace Sellaren.Layout.Editing;

/// <summary>
/// What a lamp binding reads as in the device editor.
/// </summary>
/// <param name="DisplayName">The name line, for example <c>INSERT COIN</c>.</param>
/// <param name="Address">The byte and bit, for example <c>0x10.6</c></param>
public readonly record struct LampHandles(string DisplayName, string Address);
