namespace Sellaren.Layout.Library.Identity;

/// <summary>
/// What one identify pass is allowed to spend, decided by whatever asked for it.
///
/// Every field defaults off, and a background caller sets nothing here.
/// </summary>
public sealed record IdentifyOptions
{
	/// <summary>
	/// Whether the pass may hydrate what it needs to identify a layout.
	/// Off unless the caller asks for it.
	/// </summary>
	public bool AllowHydration { get; init; }

	/// <summary>
	/// Re-identify only these paths and spare the rest of the cache.
	///
	/// Null means the whole library — the common case, and every background pass.
	/// </summary>
	public IReadOnlySet<string>? OnlyPaths { get; init; }

	/// <summary>
	/// One shared instance with everything off: no hydration and the whole library. Being a record
	/// with init-only properties, a caller changes it through `with` instead of altering this one.
	/// </summary>
	public static IdentifyOptions Background { get; } = new();
}

/// <summary>
/// Done counts items finished out of Total for the current pass.
/// </summary>
public sealed record IdentifyProgress(int Done, int Total);

public sealed record IdentifyReport
{
	public int HashedFiles { get; init; }
	/// <summary>
	/// Long because the summed sizes of many files can pass int.MaxValue.
	/// </summary>
	public long HashedBytes { get; init; }
	public int Layouts { get; init; }
	public int Identified { get; init; }
	public int InCloud { get; init; }
	public int RomsNotFound { get; init; }

	/// <summary>
	/// Identified to a machine with no emulatable rom at all.
	/// </summary>
	public int NoGameRoms { get; init; }

	/// <summary>A fingerprint whose last attempt is still in the future, and so not retried.</summary>
	public int Pending { get; init; }

	/// <summary>Rows of the game table actually read.</summary>
	public int Machines { get; init; }

	/// <summary>
	/// Identified layouts that found a <c>.highscores.json</c> and scored its records.
	/// </summary>
	public int Scored { get; init; }

	/// <summary>
	/// Layouts that could only be opened online.
	/// </summary>
	public int OpenedOnlineOnly { get; init; }
	public bool Cancelled { get; init; }
	public TimeSpan Elapsed { get; init; }
}
