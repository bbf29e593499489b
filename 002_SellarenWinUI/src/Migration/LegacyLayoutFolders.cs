using System.Runtime.Versioning;

namespace Sellaren.WinUI.Migration;

/// <summary>
/// Where each legacy app's layouts live, and which folder the user has chosen for them. This is
/// the migration screen's answer to <em>step 1 (find)</em>. One decision table (app → value name,
/// default folder, chosen folder) is held here for all three apps instead of being copied three times.
///
/// <para>
/// MFME's default is its own home under Documents. EFME's and PFME's defaults come from
/// ``LegacyImportSources.DiscoverOnThisMachine``. This class only finds what discovery found and
/// invents nothing.
/// </para>
///
/// <para>
/// The grant is kept behind ``ILegacyFolderStore``. The registry is the machine's store, and a
/// memory store serves the tests.
/// </para>
/// </summary>
internal sealed class LegacyLayoutFolders {
    /// <summary>
    /// The walk starts at the layouts folder's parent. For D:\Games\EFME\Layouts it checks
    /// D:\Games\EFME\MFME, D:\Games\MFME and D:\MFME, and stops early when a drive root has no
    /// parent.
    /// </summary>
    private const int ParentWalkMax = 3;

    private readonly ILegacyFolderStore _store;
    /// <summary>
    /// Built from the delegate at most once per instance. An exception thrown by discovery is
    /// cached by Lazy and rethrown on every later access.
    /// </summary>
    private readonly Lazy<LegacyImportSources> _discovered;
    private readonly string _documents;

    /// <param name="store">Memory (tests) or registry (<see cref="ForThisMachine"/>).</param>
    /// <param name="discover">
    /// Legacy discovery (<see cref="LegacyImportSources.DiscoverOnThisMachine"/>). It is lazy
    /// because it reads the registry and walks folders.
    /// </param>
    /// <param name="documents">MFME's default home, <c>&lt;Documents&gt;\MFME</c>'s parent.</param>
    public LegacyLayoutFolders(
        ILegacyFolderStore store,
        Func<LegacyImportSources> discover,
        string documents) {
        _store = store;
        _discovered = new Lazy<LegacyImportSources>(discover);
        _documents = documents;
    }

    /// <summary>The migration screen's wiring: the registry and a real machine.</summary>
    [SupportedOSPlatform("windows")]
    public static LegacyLayoutFolders ForThisMachine() => new(
        new RegistryLegacyFolderStore(),
        LegacyImportSources.DiscoverOnThisMachine,
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));

    /// <summary>The value name a legacy app's layouts folder lives under.</summary>
    public static string ValueName(LegacyApp app) => app switch {
        LegacyApp.Mfme => "MfmeLayoutsPath",
        LegacyApp.Efme => "EfmeLayoutsPath",
        LegacyApp.Pfme => "PfmeLayoutsPath",
        _ => throw new ArgumentOutOfRangeException(nameof(app)),
    };

    /// <summary>
    /// The value name a legacy app's <b>successful import</b> is recorded under. It is kept
    /// distinct from the folder values above on purpose, because a successful import is not
    /// the same event as step 1 <i>finding</i> the folder. EFME/PFME only.
    /// </summary>
    public static string FoundValueName(LegacyApp app) => app switch {
        LegacyApp.Efme => "EfmeLayoutsPathFound",
        LegacyApp.Pfme => "PfmeLayoutsPathFound",
        _ => throw new ArgumentOutOfRangeException(nameof(app)),
    };

    /// <summary>
    /// The display name. Like the other lookups, an unknown enum value throws instead of falling
    /// back.
    /// </summary>
    public static string Label(LegacyApp app) => app switch {
        LegacyApp.Mfme => "MFME",
        LegacyApp.Efme => "EFME",
        LegacyApp.Pfme => "PFME",
        _ => throw new ArgumentOutOfRangeException(nameof(app)),
    };

    /// <summary>
    /// The grant itself: what the user chose, <b>even if it has since gone missing</b>.
    /// </summary>
    public string? Chosen(LegacyApp app) => _store.Read(ValueName(app));

    /// <summary>
    /// The folder step 1 would search without being told. For MFME this is its own home or,
    /// failing that, a sibling MFME home found beside the other two. For EFME/PFME it is the
    /// folder discovery found. <b>Null when nothing is left to search.</b>
    /// </summary>
    public string? Default(LegacyApp app) => app switch {
        LegacyApp.Mfme => Existing(Path.Combine(_documents, "MFME"))
                          ?? MfmeBesideTheOthers(),
        LegacyApp.Efme => _discovered.Value.EfmeLayoutsDir,
        LegacyApp.Pfme => _discovered.Value.PfmeLayoutsDir,
        _ => throw new ArgumentOutOfRangeException(nameof(app)),
    };

    /// <summary>Where the folder dialog opens: the grant itself, else the default, else
    /// <c>Documents</c>, so it never opens in a dead end.</summary>
    public string StartFolder(LegacyApp app) => Resolve(app) ?? _documents;

    /// <summary>
    /// A sibling MFME home found <b>beside</b> the EFME/PFME layouts folders discovery found.
    /// It walks up to three parents of each and looks for an existing <c>MFME</c> folder.
    /// Null when none is found.
    /// </summary>
    private string? MfmeBesideTheOthers() {
        // EFME's neighbourhood is searched before PFME's, so EFME's sibling wins when both have
        // one. An app that discovery did not find contributes nothing.
        foreach (string? layouts in new[] {
            _discovered.Value.EfmeLayoutsDir, _discovered.Value.PfmeLayoutsDir,
        }) {
            DirectoryInfo? home = layouts is null ? null : Directory.GetParent(layouts);
            for (int up = 0; up < ParentWalkMax && home is not null; up++, home = home.Parent) {
                // Existing returns a full path, so the result is normalised like the other
                // defaults.
                string? mfme = Existing(Path.Combine(home.FullName, "MFME"));
                if (mfme is not null) return mfme;
            }
        }
        return null;
    }

    /// <summary>What the import would actually use. A <b>missing</b> chosen folder falls
    /// through to the default, while an existing chosen one is honoured.</summary>
    public string? Resolve(LegacyApp app) => Existing(Chosen(app)) ?? Default(app);

    /// <summary>Record a chosen folder, overwriting any earlier choice. The folder is trimmed
    /// and otherwise stored as picked. Returns false when the store refuses the write.</summary>
    public bool Choose(LegacyApp app, string folder) {
        // Blank input throws instead of storing an empty grant. Reset is the only way to remove
        // one.
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        return _store.Write(ValueName(app), folder.Trim());
    }

    /// <summary>Forget the grant, so the next run finds from the default again.</summary>
    public bool Reset(LegacyApp app) => _store.Clear(ValueName(app));

    /// <summary>The full path of an existing folder, or null when the path is blank, invalid
    /// or not there.</summary>
    private static string? Existing(string? path) {
        // A stored value that is blank counts as no grant, so Resolve falls through to the
        // default.
        if (string.IsNullOrWhiteSpace(path)) return null;
        try {
            // Relative paths resolve against the process's current directory, not the documents
            // folder.
            string full = Path.GetFullPath(path.Trim());
            return Directory.Exists(full) ? full : null;
        } catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) {
            return null;
        }
    }

    /// <summary>
    /// Ordered MFME, then EFME, then PFME. This is the page's order.
    /// </summary>
    public static IReadOnlyList<LegacyApp> Apps { get; } = [
        LegacyApp.Mfme, LegacyApp.Efme, LegacyApp.Pfme,
    ];
}
