using System.Security.Cryptography;
using System.Text;

namespace Sellaren.WinUI.Library;

/// <summary>
/// Where the WinUI app keeps its library database. It lives in
/// <see cref="SellarenStorage"/>'s data directory.
///
/// <para>
/// When the layouts override (<c>SELLAREN_LAYOUTS_OVERRIDE</c>) is set, the database
/// gets a deterministic name derived from the override itself. That name uses the
/// first 4 bytes of the override's SHA-256 in lowercase hex, inside the same data
/// directory. Unset or empty keeps the plain <c>library.db</c>.
/// </para>
/// </summary>
internal static class LibraryDatabasePath {
    public const string FileName = "library.db";

    /// <summary>The name of the layouts override's environment variable.</summary>
    private const string OverrideVariable = "SELLAREN_LAYOUTS_OVERRIDE";

    /// <summary>Resolve from the <b>environment</b> — the production entry.</summary>
    public static string Resolve() =>
        For(SellarenStorage.DataDirectory, Environment.GetEnvironmentVariable(OverrideVariable));

    /// <summary>
    /// The testable seam: the decision above as a pure function of its two inputs.
    /// An override that is empty or whitespace after trimming counts as unset.
    /// </summary>
    public static string For(string dataDirectory, string? layoutsOverride) {
        // Only the data directory is required. A null override is the normal unset case.
        ArgumentNullException.ThrowIfNull(dataDirectory);
        string? trimmed = layoutsOverride?.Trim();
        if (string.IsNullOrEmpty(trimmed)) {
            return Path.Combine(dataDirectory, FileName);
        }

        // The hash covers the exact trimmed text. "C:\X" and "c:\x\" name different databases.
        // Changing the trim or the encoding would silently rename every existing file.
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(trimmed));
        // 4 bytes give 8 hex digits, e.g. library-wt-0a1b2c3d.db. ToHexString emits upper case, so
        // the name is lowered here.
        string instance = Convert.ToHexString(digest, 0, 4).ToLowerInvariant();
        return Path.Combine(dataDirectory, $"library-wt-{instance}.db");
    }
}
