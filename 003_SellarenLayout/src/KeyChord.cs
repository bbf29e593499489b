namespace Sellaren.Layout;

// One keyboard shortcut exactly as the host captures it: a key code and the host's modifier
// bitmask, compared by value.
public sealed record KeyChord(int Key, int Modifiers = 0);
