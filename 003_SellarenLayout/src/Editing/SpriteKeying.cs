namespace Sellaren.Layout.Editing;

/// <summary>Keys a sprite strip's flat backing colour to transparency. Pure bytes in and out; when no
/// flat backing is found, the image goes in untouched.</summary>
public static class SpriteKeying
{
    /// <summary>The keyed image, or the source unchanged with <paramref name="keyed"/> false. Only for
    /// sprite strips — a normal image or artwork keeps its own colours.</summary>
    public static byte[] Prepare(byte[] source, out bool keyed)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A null result from the keyer is taken to mean that no flat backing was found.
        byte[]? result = ChromaKey.KeyOutPng(source, null, 40);
        keyed = result != null;
        // When nothing was keyed, the caller gets back the very array it passed in.
        return result ?? source;
    }

    /// <summary>The line saying whether backing was keyed. Both sprites keyed is the normal case; one keyed
    /// while the other was not is said plainly.</summary>
    public static string Note(bool firstKeyed, bool? secondKeyed) =>
        firstKeyed && secondKeyed != false ? "The backing colour was keyed to transparency."
            : !firstKeyed && secondKeyed != true ? "No flat backing colour was found, so the image went in untouched."
            : "One sprite's backing was keyed; the other had no flat backing and went in untouched.";
}
