using System.Runtime.InteropServices;

namespace Sellaren.WinUI;

// The OS's face list, straight from gdi32: EnumFontFamiliesExW with an empty name enumerates
// every installed family at charset 1 (DEFAULT_CHARSET). Raster fonts are skipped, as are
// vertical-writing duplicates (names starting with '@').
internal static class InstalledFontFamilies
{
    private const byte DefaultCharset = 1;  // DEFAULT_CHARSET
    private const uint RasterFontType = 1;

    private static IReadOnlyList<string>? _cache;
    private static readonly Dictionary<string, HashSet<string>> Faces = new(StringComparer.OrdinalIgnoreCase);

    // Alphabetical, one entry per installed family. Enumerated once and cached until
    // Invalidate is called.
    public static IReadOnlyList<string> Names => _cache ??= Enumerate(string.Empty, full: false);

    /// <summary>Drop the cached face lists, so the next query reflects fonts installed since.</summary>
    public static void Invalidate()
    {
        _cache = null;
        lock (Faces) { Faces.Clear(); }
    }

    /// <summary>
    /// Whether family <paramref name="family"/> contains the face named <paramref name="fullName"/>,
    /// by gdi32's own Full Name metadata - the OpenType "full name", e.g. "Candara Bold Italic".
    /// Cached per family until <see cref="Invalidate"/>.
    /// </summary>
    public static bool HasFace(string family, string fullName)
    {
        HashSet<string> set;
        lock (Faces)
        {
            // The whole lookup runs under the lock, so a first query for one family blocks queries
            // for other families. An empty result is cached too, so an unknown family keeps
            // returning false until Invalidate. Keys ignore case, so "arial" and "Arial" share one
            // entry.
            if (!Faces.TryGetValue(family, out set!)) Faces[family] = set = new(Enumerate(family, full: true), StringComparer.OrdinalIgnoreCase);
        }
        return set.Contains(fullName);
    }

    private static IReadOnlyList<string> Enumerate(string faceName, bool full)
    {
        // The enumerator can report one name several times, once per charset. The set collapses
        // those repeats and returns the names sorted, ignoring case.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var dc = GetDC(nint.Zero);
        // Without a screen DC the result is empty, and both Names and HasFace cache that empty
        // result until Invalidate.
        if (dc == nint.Zero) return [];
        try
        {
            var lf = new LogFontW { CharSet = DefaultCharset, FaceName = faceName };
            EnumFontFamiliesExW(dc, ref lf, AddFont, nint.Zero, 0);
        }
        finally { ReleaseDC(nint.Zero, dc); }
        return [.. names];

        int AddFont(ref EnumLogFontExW fonts, nint metrics, uint fontType, nint lParam)
        {
            // When a family name is passed in, full names list that family's faces; otherwise this
            // collects family names.
            var name = full ? fonts.FullName : fonts.LogFont.FaceName;
            if ((fontType & RasterFontType) == 0 && !string.IsNullOrWhiteSpace(name) && name[0] != '@')
                names.Add(name);
            // 0 would stop the enumeration.
            return 1;
        }
    }

    private delegate int EnumFontFamExProc(ref EnumLogFontExW fonts, nint metrics, uint fontType, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct EnumLogFontExW
    {
        public LogFontW LogFont;
        /// <summary>
        /// Field order and the 64/32/32 sizes must match the native ENUMLOGFONTEXW layout, or every
        /// callback's struct is misread.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string FullName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Style;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Script;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct LogFontW
    {
        public int Height, Width, Escapement, Orientation, Weight;
        public byte Italic, Underline, StrikeOut, CharSet;
        public byte OutPrecision, ClipPrecision, Quality, PitchAndFamily;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FaceName;
    }

    [DllImport("gdi32.dll", EntryPoint = "EnumFontFamiliesExW", CharSet = CharSet.Unicode)]
    private static extern int EnumFontFamiliesExW(nint deviceContext, ref LogFontW logFont,
        EnumFontFamExProc callback, nint lParam, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetDC")] private static extern nint GetDC(nint window);
    [DllImport("user32.dll", EntryPoint = "ReleaseDC")] private static extern int ReleaseDC(nint window, nint deviceContext);
}
