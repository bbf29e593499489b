namespace Sellaren.Layout.Library;

/// <summary>Derives the subject key a chip, a star or a personal edit is filed under.</summary>
/// <remarks>
/// An entry with a fingerprint is keyed by that fingerprint; one without is keyed by its path.
/// </remarks>
public static class LibrarySubject
{
	/// <summary>
	/// The prefixes keep fingerprint keys and path keys apart, so a path with the same text as a
	/// fingerprint cannot share a key with it.
	/// </summary>
	public const string FingerprintPrefix = "fp:";

	public const string PathPrefix = "path:";

	public static string ForFingerprint(string fingerprint)
	{
		ArgumentNullException.ThrowIfNull(fingerprint);
		return FingerprintPrefix + fingerprint;
	}

	public static string ForPath(string path)
	{
		ArgumentNullException.ThrowIfNull(path);
		return PathPrefix + path;
	}

	public static string For(LibraryEntry entry)
	{
		ArgumentNullException.ThrowIfNull(entry);
		// Only a null fingerprint falls back to the path.
		return entry.Fingerprint is { } fingerprint ? ForFingerprint(fingerprint) : ForPath(entry.Path);
	}
}
