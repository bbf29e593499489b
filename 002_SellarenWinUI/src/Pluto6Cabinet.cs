using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Sellaren.Cabinet;
using Sellaren.Cabinet.Boards.Pluto6;
using Sellaren.Cabinet.Boards.Pluto6.Engine;
using Sellaren.Core.Boards.Pluto6.Audio;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Pluto6;
using Sellaren.Layout.Boards.Pluto6.Editing;
using Sellaren.Layout.Boards.Pluto6.Format;
using Sellaren.WinUI.Interop;
using Sellaren.WinUI.PacDrive;
using Sellaren.WinUI.Rendering;
using WinRT.Interop;
using LayoutBundle = Sellaren.Layout.LayoutBundle;
using LayoutElement = Sellaren.Layout.LayoutElement;

namespace Sellaren.WinUI;

/// <summary>The host extension of a Pluto 6 machine.</summary>
public sealed class Pluto6Cabinet : IBoardHostExtension, IPluto6EngineHost
{
	/// <summary>How long a press from the button matrix is held before it is released: long enough for the</summary>
	/// <remarks>machine to read it and short enough to read as a tap, not a hold.</remarks>
	private const int MatrixPulseMs = 120;

	/// <summary>A boot that has run this many cycles without completing is reported as stopped.</summary>
	private const long StalledBootCycles = 7_200_000_000L;

	private static readonly Pluto6EngineLog EngineLog;

	private Pluto6ButtonMatrixWindow? _buttonMatrixWindow;
	private readonly Pluto6CabinetEngine _engine;
	private readonly string _machineName;
	private Pluto6BundleSection _section;
	private readonly LayoutBundle _bundle;
	private Pluto6ReelArtwork? _reelArtwork;
	private IBoardHostServices _host = null!;
	private long _rejectedSeen;
	private bool _disposed;
	private bool? _needsBringup;
	private string? _ownRecordSha;
	private object? _themeSource;
	private Pluto6DoorsAndKeysWindow? _doorsWindow;
	private Pluto6MachineInfoWindow? _infoWindow;
	private Pluto6PlugsAndSwitchesWindow? _plugsWindow;
	private Pluto6ReelAlignmentWindow? _alignmentWindow;
	private Pluto6SoakTestWindow? _soakWindow;
	private Pluto6SidePanelWindow? _sidePanelWindow;
	private int? _keyboardBoard;

	/// <summary>The matrix's boards, in the order to show them.</summary>
	internal IReadOnlyList<(int Board, string CardSha256)> ButtonMatrixBoards() => _engine.DescribeBoards();

	/// <summary>Every input one board of the machine can be offered: the running board's own catalogue,</summary>
	/// <remarks>else the machine's; none before the engine has a snapshot.</remarks>
	internal IReadOnlyDictionary<string, CabinetInputDefinition> InputsForBoard(int board)
	{
		var snapshot = TryGetEngineSnapshot(out var current) ? current : null;
		// The running board's own catalogue comes first, then the machine's, then the empty
		// catalogue. That makes the result never null.
		return (snapshot?.Boards.FirstOrDefault(candidate => candidate.Board == board))?.InputCatalog ?? snapshot?.InputCatalog ?? CabinetInputCatalog.None;
	}

	/// <summary>True when the program fitted to the board carries a button table of its own; it is what the</summary>
	/// <remarks>matrix shows as named cells.</remarks>
	internal bool BoardHasOwnButtonTable(int board)
	{
		var sha = PlugFitmentForBoard(board)?.ImageSha256;
		// Only a fitted program whose record is in the store and has at least one button counts.
		// An empty or missing digest gives false.
		return sha is { Length: > 0 } && ProgramRecordStore.Default.TryGet(sha, out var record) && record?.Buttons is { Count: > 0 };
	}

	/// <summary>The input states one board reads: the running board's own, else the machine's for a board</summary>
	/// <remarks>the machine declares; false when there is no snapshot or no such board.</remarks>
	internal bool TryGetBoardInputStates(int board, out IReadOnlyDictionary<string, bool> states)
	{
		// An empty dictionary is assigned first, so states is never null, even on a false return.
		states = new Dictionary<string, bool>();
		if (!_engine.TryGetSnapshot(out var snapshot) || snapshot is null)
		{
			return false;
		}

		var running = snapshot.Boards.FirstOrDefault(candidate => candidate.Board == board);
		if (running is not null)
		{
			states = running.InputStates;
			return true; // This board is running; its states are its own.
		}

		// A board the machine declares but that is not running yet still returns true, using the
		// machine-wide states.
		if (_engine.DescribeBoards().Any(entry => entry.Board == board))
		{
			states = snapshot.InputStates;
			return true; // A declared board that is not running yet reads the machine's states.
		}

		return false;
	}

	/// <summary>Presses the named input on one of the machine's boards for a moment: on now, off again when</summary>
	/// <remarks>the machine has had time to read it.</remarks>
	internal void PulseBoardInput(string name, int board)
	{
		// The press goes out with no delay. The release is queued MatrixPulseMs later.
		_engine.SetInputState(name, true, 0, board);
		// The release is queued MatrixPulseMs later, so the press is seen as a tap.
		_engine.SetInputState(name, false, MatrixPulseMs, board);
	}

	private void ShowButtonMatrix() =>
		SellarenWindowChrome.OpenOrFocus(() => _buttonMatrixWindow, w => _buttonMatrixWindow = w, () => new Pluto6ButtonMatrixWindow(this));

	/// <summary>
	/// Installs the cabinet's engine log. Runs once per process before any machine is constructed.
	/// </summary>
	static Pluto6Cabinet()
	{
		// The log is installed as the process-wide current log before any instance exists. Every
		// Pluto 6 machine in the process shares it.
		EngineLog = new Pluto6EngineLog();
		Pluto6EngineLogs.Current = EngineLog;
	}

	/// <summary>The reel presentation the reel visuals of this machine share.</summary>
	internal Pluto6ReelPresentation ReelPresentation { get; } = new();

	private Pluto6Cabinet(Pluto6CabinetEngine engine, LayoutBundle bundle, Pluto6BundleSection section, string? ownRecordSha)
	{
		_engine = engine;
		_bundle = bundle;
		_section = section;
		_ownRecordSha = ownRecordSha;
		_machineName = engine.MachineName;
	}

	/// <summary>
	/// Composes the Pluto 6's host from a layout bundle the caller already opened: reads the layout's
	/// machine section, resolves the game's card from the bundle, and builds the machine over the layout.
	/// </summary>
	/// <exception cref="InvalidOperationException">No bundle was supplied.</exception>
	/// <exception cref="System.IO.InvalidDataException">The bundle carries no Pluto 6 section.</exception>
	internal static BoardHost CreateHost(CabinetHostRequest request)
	{
		ArgumentNullException.ThrowIfNull(request);
		var bundle = request.Bundle ?? throw new InvalidOperationException("SELLAREN needs the opened layout bundle to run a Pluto 6 machine; no bundle was supplied.");
		var section = Pluto6BundleSection.Read(bundle.Manifest)
			?? throw new System.IO.InvalidDataException($"The layout '{bundle.Manifest.Name}' is for Pluto 6 but carries no pluto6 section.");
		// The section's manifest takes the bundle manifest's Id, so the machine keeps the layout's
		// identity.
		var manifest = section.ToManifest(bundle.Manifest.Name) with { Id = bundle.Manifest.Id };
		// The program record the layout carries, if any.
		var profile = bundle.ProfileJson is { Length: > 0 } json ? ProgramRecordJson.Deserialize(Pluto6BoardSet.CorrectedProfile(json)) : null;
		// Cards embedded in the bundle are unpacked into the card cache. The value returned,
		// possibly null, is passed to both the board set and the layout read.
		var knownPosition = EmbeddedCards.EnsureExtracted(bundle.OtherEntries, RomResolver.CardCacheRoot());
		var boardSet = Pluto6BoardSet.FromManifest(manifest, request.BundlePath, profile, knownPosition);
		var setWarnings = boardSet.Linked?.Warnings ?? [];
		foreach (var warning in setWarnings)
		{
			OpenLog.Write("pluto6: " + warning);
		}
		// The layout's own program records are handed to the store before the layout is read and
		// the machine is built. Lookups by digest can then find them.
		ProgramRecordStore.Default.UseLayoutRecords(Pluto6BoardSet.CarriedRecords(bundle));
		var layout = Pluto6CabinetEngine.ReadLayout(manifest, request.BundlePath, knownPosition);
		ProgramRecordStore.Default.TryGet(layout.RomSha256, out _);
		// The digest is cut to at most 16 characters for the log. Math.Min keeps AsSpan from
		// throwing on a shorter digest.
		OpenLog.Write($"pluto6: bundle \"{request.BundlePath ?? "none"}\" carried card {knownPosition ?? "none"}; program {layout.RomSha256.AsSpan(0, Math.Min(16, layout.RomSha256.Length))} battery \"{layout.BatteryPath}\"");
		// The battery path goes to the machine itself, not just the host.
		var host = request with { BatteryPath = layout.BatteryPath };
		return BoardHost.Create(
			host,
			CabinetPlatforms.For("pluto6"),
			System.IO.Path.GetFileName(layout.BatteryPath),
			[],
			(_, _, files) =>
			{
				var engine = Pluto6CabinetEngine.Create(layout, files);
				var extension = new Pluto6Cabinet(engine, bundle, section, profile?.Sha256);
				// A scratch copy means another cabinet holds this machine's files, and the user is
				// told the play will not be kept.
				var alert = files.IsScratch
					? "Another cabinet already owns this machine, so this one is playing a throwaway copy."
					: null;
				if (setWarnings.Count > 0)
				{
					// The scratch note and the board-set warnings are joined with spaces, and a
					// null note is left out. With no scratch and one warning, the alert is just
					// that warning.
					alert = string.Join(" ", new[] { alert }.Concat(setWarnings).Where(text => text is not null));
				}
				return new BoardHost.BoardBuild(
					new CabinetBoot(new Pluto6EngineBoard(engine), Restored: true, BatteryNotice: alert),
					Pluto6EngineWiring.Create(engine),
					extension);
			},
			layout.RomSha256.ToLowerInvariant());
	}

	/// <summary>The machine's line as the window shows it: the error text when there is one, otherwise the</summary>
	/// <remarks>machine's name and where its boot stands.</remarks>
	public string Status
	{
		get
		{
			// One snapshot, read once, so the line is whole.
			return TryGetEngineSnapshot(out var snapshot) && snapshot is not null
				? snapshot.ErrorMessage ?? _machineName + ": " + snapshot.BootGate
				: _machineName;
		}
	}

	public bool DrivesLinkedBoards => false;

	/// <summary>All of the machine's audio comes through the window's mute.</summary>
	bool IBoardHostExtension.OwnsMachineSounds => true;

	/// <summary>Whether the machine's own audio is heard at all (the window's mute).</summary>
	public bool SoundEnabled
	{
		// The engine stores a mute flag, so this property is its inverse.
		get => !_engine.Muted;
		set => _engine.Muted = !value;
	}

	/// <summary>Hands the machine its host.</summary>
	void IBoardHostExtension.Attach(IBoardHostServices host)
	{
		_host = host;
		_engine.AttachHost(this);
	}

	/// <summary>Starts the machine's engine.</summary>
	public void Start() => _engine.Start();

	public void FlushSignals()
	{
		// Announces any coin refusals the latest snapshot shows, then refreshes the audio gate.
		if (TryGetEngineSnapshot(out var snapshot) && snapshot is not null)
		{
			RaiseCoinRefusals(snapshot.CoinsRejected);
		}

		_engine.RefreshAudioGate();
	}

	public void Dispose()
	{
		// Dispose is idempotent, and the engine is disposed only once.
		if (_disposed)
		{
			return;
		}

		_disposed = true;
		_engine.Dispose();
	}

	bool IPluto6EngineHost.Paused => _host.Paused;
	bool IPluto6EngineHost.Fast => _host.EffectiveTurbo;
	bool IPluto6EngineHost.KeepStateOnClose => _host.Host.SaveResumeStateOnFinish;
	bool IPluto6EngineHost.SaveSuppressed => _host.Host.BatterySaveOnDisposeSuppressed;
	object IPluto6EngineHost.SyncRoot => _host.SyncRoot;
	void IPluto6EngineHost.Enqueue(Action apply) => _host.Enqueue(apply);

	/// <summary>Host-side of IPluto6EngineHost.CoinRefused: one announcement per refusal the snapshot</summary>
	/// <remarks>shows beyond the last one seen, clamped so a gap no poll could follow cannot queue.</remarks>
	private void RaiseCoinRefusals(long rejected)
	{
		// The new count is stored before the early return. When the counter drops, for instance
		// after the session stats are cleared, the lower count becomes the baseline and nothing is
		// announced.
		var seen = _rejectedSeen;
		_rejectedSeen = rejected;
		// No announcement is made when the count has not grown or the host has no CoinRefused
		// handler. The baseline still moves either way.
		if (rejected <= seen || _host.Host.CoinRefused is not { } refused)
		{
			return;
		}

		// At most eight announcements go out per call, so a large jump between two polls cannot
		// queue a long burst. For example, seen 3 and rejected 20 gives eight calls, not
		// seventeen. The seven it skips are not carried over to a later call.
		for (var i = seen; i < rejected && i - seen < 8; i++)
		{
			refused();
		}
	}

	/// <summary>One line describing where the machine is: <c>Running | 20.0 MHz | 4,213,000 instructions |</c></summary>
	/// <remarks>PC <c>0x0001A2C0</c>.</remarks>
	public string? RunReadout
	{
		get
		{
			if (!TryGetEngineSnapshot(out var state) || state is null)
			{
				return null;
			}

			// Paused outranks everything else. During boot, a paused machine is never reported as
			// stopped, and "Stopped during boot" appears only once Stalled holds.
			var phase = state.BootComplete ? state.Paused ? "Paused" : state.Fast ? "Running fast" : "Running" : state.Paused ? "Boot paused" : Stalled(state) ? "Stopped during boot" : "Booting";
			// The reel section is left out entirely on a machine that drives no reels.
			var reels = state.DrivenReelCount == 0 ? string.Empty :
				$" | {state.HomedReelCount} / {state.DrivenReelCount} homed, failure loop {state.ReelFailureLoopCount:N0}";
			return $"{phase} | {state.EmulatedMhz:F2} MHz | {state.Instructions:N0} instructions | "
				+ $"PC 0x{state.ProgramCounter:X8}{reels}{Money(state)}";
		}
	}

	/// <summary>The machine's fault text, or a plain note when the engine has stopped without one.</summary>
	public string? Fault
	{
		get
		{
			if (!TryGetEngineSnapshot(out var snapshot) || snapshot is null)
			{
				return null;
			}

			var message = snapshot.ErrorMessage;
			if (message is null)
			{
				// A missing error text gives null unless the engine is Stopped, and then a plain
				// note is given instead.
				if (snapshot.State != CabinetRunState.Stopped)
				{
					return null;
				}
				message = "The machine's engine has stopped.";
			}

			return message;
		}
	}

	private static string Money(Pluto6CabinetSnapshot snapshot)
	{
		// Once any coin is refused, the coin counts take the place of the credit and bank figures.
		// Credit and bank are shown only when the money words are known.
		if (snapshot.CoinsRejected > 0)
		{
			return $" | coins {snapshot.CoinsAccepted} taken, {snapshot.CoinsRejected} refused (not trading)";
		}
		return snapshot.Stats.MoneyWordsKnown
			? " | credit " + Pounds(snapshot.Stats.CreditPence) + " | bank " + Pounds(snapshot.Stats.BankPence)
			: string.Empty;
	}

	private static string Pounds(long pence) =>
		string.Create(System.Globalization.CultureInfo.InvariantCulture, $"£{pence / 100:N0}.{Math.Abs(pence % 100):00}");

	/// <summary>The multi-line account the window's detail paragraph shows: where the boot stands (or the fault</summary>
	/// <remarks>text), the coin acceptor and hopper, the coins taken and refused, and the credit event counter.</remarks>
	public string? RunReadoutDetail
	{
		get
		{
			if (!TryGetEngineSnapshot(out var snapshot) || snapshot is null)
			{
				return null;
			}

			var money = snapshot.CoinsRejected > 0
				? $"Coins: {snapshot.CoinsAccepted} taken, {snapshot.CoinsRejected} refused (not trading)."
				: $"Coins: {snapshot.CoinsAccepted} taken.";
			var acceptor = $"ccTalk coin {(snapshot.CoinAcceptorOk ? "OK" : "...")}, "
				+ $"hopper {(snapshot.HopperOk ? "OK" : "...")}.";
			// A stalled boot adds a note that the window is still live. Otherwise the error text,
			// or else the boot gate, stands alone.
			var booting = snapshot.BootComplete
				? "The machine has reached its main loop."
				: Stalled(snapshot)
					? (snapshot.ErrorMessage ?? snapshot.BootGate) + ". The machine is still running and the window is live, but it has not reached a playable state."
					: snapshot.ErrorMessage ?? snapshot.BootGate;
			return $"{booting}\n{acceptor}\n{money}\nCredit event {snapshot.CreditEventCounter}.";
		}
	}

	/// <summary>A guide for a machine whose program the record store does not ship: how far the boot has got</summary>
	/// <remarks>and what the display reads, then what to do once it has booted.</remarks>
	public string? BringupNarration
	{
		get
		{
			if (!TryGetEngineSnapshot(out var state) || state is null)
			{
				return null;
			}

			if (_needsBringup is not { } needsBringup)
			{
				if (_engine.ImageSha256 is not { } ownDigest)
				{
					return null; // No program digest to judge by.
				}
				// The verdict is worked out once and cached for the life of this cabinet. When the
				// engine has no digest yet, nothing is cached, so a later read tries again.
				_needsBringup = needsBringup = !ProgramRecordStore.Default.CarriesShipped(ownDigest);
			}

			if (!needsBringup)
			{
				return null;
			}

			var text = state.VfdText.Trim();
			if (!state.BootComplete)
			{
				// Instructions are shown in whole millions, rounded down: 4,213,000 reads as 4.
				return $"Booting: {state.BootGate}. {state.HomedReelCount} of {state.DrivenReelCount} reels homed; "
					+ $"{state.Instructions / 1_000_000:N0} million instructions run. "
					+ (text.Length > 0 ? "The display reads \"" + text + "\"." : "The display is blank so far.");
			}

			return "It has booted. Read its display, press lines in View > Button Matrix to find the buttons, and change settings in Cabinet > Game Configuration until it plays. Every alarm it raises is the machine speaking.";
		}
	}

	/// <summary>A boot that has run past <see cref="StalledBootCycles"/> without completing.</summary>
	private static bool Stalled(Pluto6CabinetSnapshot snapshot) =>
		!snapshot.BootComplete && snapshot.Cycles > StalledBootCycles;

	/// <summary>Collecting the box empties it: the engine's session stats start again at zero.</summary>
	public bool CollectCashBox()
	{
		_engine.ClearSessionStats();
		return true;
	}

	/// <summary>The engine's latest snapshot, when it has one.</summary>
	internal bool TryGetEngineSnapshot([NotNullWhen(true)] out Pluto6CabinetSnapshot? snapshot) =>
		_engine.TryGetSnapshot(out snapshot) && snapshot is not null;

	/// <summary>The ROM id of the program record this machine opened with, else the first fitted board's;</summary>
	/// <remarks>null when there is neither.</remarks>
	internal string? LayoutRecordSha
	{
		get => _ownRecordSha ?? PlugFitments.FirstOrDefault()?.ImageSha256;
	}

	/// <summary>Applies one reel-alignment gesture to the program record the record store serves; the reel</summary>
	/// <remarks>device reads its picture off the record.</remarks>
	/// <remarks>
	/// A change to the record this layout carries is sent to the layout's editing document, so saving the
	/// layout keeps it; a change to any other ROM's record lasts until the layout is closed.
	/// </remarks>
	/// <returns>A note for the window, or <c>null</c> when the gesture did nothing.</returns>
	internal string? ApplyReelAlignment(string imageSha256, Func<ProgramRecordStore, ReelAlignmentAction?> gesture)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(imageSha256);
		ArgumentNullException.ThrowIfNull(gesture);
		var store = ProgramRecordStore.Default;
		// The record is serialized before the gesture runs, so the editor can undo back to it.
		// RecordJson throws InvalidOperationException when the store no longer holds the record,
		// before and after the gesture alike.
		var before = RecordJson(store, imageSha256);
		var verdict = gesture(store);
		if (verdict is null)
		{
			return null;
		}

		var after = RecordJson(store, imageSha256);
		// By now the gesture has already changed the store, so a change to another ROM's record
		// still takes effect; it just is not sent to the editor. The comparison ignores case
		// because the digests may differ only in letter case.
		if (!string.Equals(imageSha256, LayoutRecordSha, StringComparison.OrdinalIgnoreCase))
		{
			return "This layout carries the record of its own board only, so that change lasts until the layout is closed.";
		}

		// AdoptRecord is the callback the editor uses to put the before or after JSON back into
		// the store.
		_host.RaiseBoardProfileEdited(new BoardProfileEdit(before, after, AdoptRecord));
		return "Save the layout to keep it; it travels with the layout.";
	}

	private static string RecordJson(ProgramRecordStore store, string imageSha256)
	{
		return store.TryGet(imageSha256, out var record) && record is not null
			? ProgramRecordJson.Serialize(record)
			: throw new InvalidOperationException("SELLAREN no longer holds a record for the program this reel belongs to.");
	}

	/// <summary>The editor reverting (an undo, or a later save) puts the given record back into the store.</summary>
	private void AdoptRecord(string json)
	{
		// The store is given the record first, and then the cached reel catalogues are dropped.
		// That way the reels rebuild from the record just adopted rather than the old one.
		ProgramRecordStore.Default.SaveLayout(ProgramRecordJson.Deserialize(json));
		_reelArtwork?.ForgetCatalogues();
	}

	/// <summary>
	/// The designer has saved an edited layout record: keeps the store's copy of the game's record in step,
	/// so the machine does not go on showing the record it opened with.
	/// </summary>
	public void AdoptEditedProfile(string before, string after)
	{
		var adopted = Pluto6LayoutRecordAdoption.Adopt(ProgramRecordStore.Default, before, after);
		if (adopted is null)
		{
			return;
		}

		_reelArtwork?.ForgetCatalogues();
		KeyLog.Write("pluto6 program record: the designer edited the layout's record; the machine's store " + adopted);
	}

	/// <summary>
	/// Writes the game's soundtrack as WAV files into a folder the user picks, one subfolder per board on a
	/// multi-board machine, then shows the folder.
	/// </summary>
	private async Task SaveSoundsAsync(Microsoft.UI.Xaml.Window? owner)
	{
		var boards = _engine.BoardCards;
		var defaultDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
		var folder = FileDialog.PickFolder(WindowNative.GetWindowHandle(owner!), defaultDirectory, "Choose where to save the sounds");
		if (folder is null)
		{
			return;
		}

		var destination = System.IO.Path.Combine(folder, SoundsFolderName());
		// 32000 Hz is used when the engine reports no audio rate, meaning zero or below.
		var sampleRateHz = _engine.AudioRateHz > 0 ? _engine.AudioRateHz : 32000;
		var perBoard = boards.Count > 1; // One set per CPU: a one-board machine keeps the flat folder.
		// The export runs off the UI thread.
		var (total, failures) = await Task.Run(() =>
		{
			var written = 0;
			var errors = new List<string>();
			foreach (var (board, wav) in boards)
			{
				var target = perBoard ? System.IO.Path.Combine(destination, BoardFolderName(board)) : destination;
				// A failure on one board is recorded and the loop goes on to the next board. Only
				// IO, access and argument exceptions are caught; any other exception fails the
				// whole export task.
				try
				{
					written += SoundExport.Run(wav, target, sampleRateHz).WrittenCount;
				}
				catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException or ArgumentException)
				{
					errors.Add(BoardFolderName(board) + ": " + ex.Message);
				}
			}

			return (written, errors);
		});

		var detail = failures.Count > 0 ? " " + string.Join("; ", failures) : string.Empty;
		// No sounds written splits into two cases: every board failed, which lists the errors, or
		// the card simply has none. When some sounds were written, the failures are appended after
		// the count.
		var outcome = total == 0
			? failures.Count > 0 ? "Could not save the sounds. " + string.Join("; ", failures) : "This machine carries no sounds on its card."
			: $"Saved {total} sounds to {destination}.{detail}";
		MainWindow.Instance?.ShowStatusFromBoardWindow(outcome);
		if (total > 0)
		{
			try
			{
				using var _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
				{
					FileName = "explorer.exe",
					Arguments = $"\"{destination}\"",
					UseShellExecute = true,
				});
			}
			catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
			{
				// Cosmetic: the information bar already names where the files are.
			}
		}
	}

	/// <summary>The machine's name, made safe to use as a folder name, followed by " sounds".</summary>
	private string SoundsFolderName()
	{
		// The name falls back to the ROM file name, then to "Machine". Invalid file-name
		// characters become spaces, and the result is trimmed.
		var name = !string.IsNullOrWhiteSpace(_machineName) ? _machineName : System.IO.Path.GetFileNameWithoutExtension(_engine.RomPath);
		if (string.IsNullOrWhiteSpace(name))
		{
			name = "Machine";
		}

		foreach (var invalid in System.IO.Path.GetInvalidFileNameChars())
		{
			name = name.Replace(invalid, ' ');
		}

		return name.Trim() + " sounds";
	}

	/// <summary>A per-CPU folder name for a multi-board machine's sounds: <c>Master</c> for the main board,</summary>
	/// <remarks><c>Station n</c> for the rest.</remarks>
	private static string BoardFolderName(int board) => board == 0 ? "Master" : $"Station {board}";

	/// <summary>The visual for a video screen or a reel; null for any other element.</summary>
	public IBoardVisual? CreateBoardVisual(LayoutElement element)
	{
		return element switch
		{
			VideoScreenElement video => new Pluto6VideoScreenVisual(video),
			ReelElement reel => new Pluto6ReelVisual(reel, ReelArtwork, ReelPresentation, _bundle.Manifest),
			_ => null,
		};
	}

	/// <summary>Follows the layout the element is drawn under: a reel theme changed in the designer</summary>
	/// <remarks>repaints before the designer saves.</remarks>
	public IBoardVisual? CreateBoardVisual(LayoutElement element, Sellaren.Layout.LayoutManifest? layout)
	{
		if (element is not ReelElement reel)
		{
			return CreateBoardVisual(element);
		}

		if (layout is not null)
		{
			FollowReelTheme(layout, reel);
		}

		// A reel drawn without a layout of its own falls back to the bundle's manifest.
		return new Pluto6ReelVisual(reel, ReelArtwork, ReelPresentation, layout ?? _bundle.Manifest);
	}

	/// <summary>Created on first use, over the bundle and the section's reel theme.</summary>
	private Pluto6ReelArtwork ReelArtwork => _reelArtwork ??= new Pluto6ReelArtwork(_bundle, _section.ReelTheme, BoardImageDigest);

	private void FollowReelTheme(Sellaren.Layout.LayoutManifest layout, ReelElement reel)
	{
		// A theme change made in the designer is read off the layout it was made in. The check is by
		// reference, so the same extension data is only read once.
		if (layout.ExtensionData is not { } data || ReferenceEquals(data, _themeSource))
		{
			return;
		}

		// The extension data is remembered before the section is read. Extension data with no
		// pluto6 section is therefore not parsed again on the next reel visual.
		_themeSource = data;
		if (Pluto6BundleSection.Read(layout) is not { } section)
		{
			return;
		}

		// The section keeps the new theme. This keeps later ToManifest reads, such as door and
		// fitment edits written back to the layout, in step with the designer's theme.
		_section = _section with { ReelTheme = section.ReelTheme };
		var dropped = ReelArtwork.UseTheme(section.ReelTheme);
		if (dropped.Count > 0)
		{
			KeyLog.Write($"pluto6 reel pictures: reel theme changed in the designer (building board {reel.BoardIndex} reel {reel.ReelIndex}); dropped {dropped.Count} cached picture(s): {string.Join(", ", dropped)}");
		}
	}

	/// <summary>The program digest a board's reel pictures come from: its fitted program, else on the main</summary>
	/// <remarks>board the record this machine opened with.</remarks>
	private string? BoardImageDigest(int board)
	{
		// The opened record stands in only for board 0. Any other board without a fitted program
		// has no digest.
		return PlugFitmentForBoard(board)?.ImageSha256 ?? (board == 0 ? _ownRecordSha : null);
	}

	/// <summary>A fresh PacDrive lamp source over this machine.</summary>
	IPacDriveLampSource? IBoardHostExtension.CreatePacDriveSource() => new Pluto6PacDriveSource(this);

	/// <summary>The host the engine's boards run under.</summary>
	internal EmulatorHost Host => _host.Host;

	/// <summary>The machine's name as this host was created with it.</summary>
	internal string MachineName => _machineName;

	/// <summary>Which of the Pluto6 menu's board windows this extension owns.</summary>
	public bool TryShowBoardWindow(string viewId, Window? owner)
	{
		switch (viewId)
		{
			case "operator-switches":
				SellarenWindowChrome.OpenOrFocus(() => _doorsWindow, w => _doorsWindow = w, () => new Pluto6DoorsAndKeysWindow(this));
				return true;
			case "machine-info":
				SellarenWindowChrome.OpenOrFocus(() => _infoWindow, w => _infoWindow = w, () => new Pluto6MachineInfoWindow(this));
				return true;
			case "plugs-and-switches":
				SellarenWindowChrome.OpenOrFocus(() => _plugsWindow, w => _plugsWindow = w, () => new Pluto6PlugsAndSwitchesWindow(this));
				return true;
			case "reel-alignment":
				SellarenWindowChrome.OpenOrFocus(() => _alignmentWindow, w => _alignmentWindow = w, () => new Pluto6ReelAlignmentWindow(this));
				return true;
			case "button-matrix":
				ShowButtonMatrix();
				return true;
			case "soak-test":
				SellarenWindowChrome.OpenOrFocus(() => _soakWindow, w => _soakWindow = w, () => new Pluto6SoakTestWindow(this));
				return true;
			case "save-sounds":
				// The export is not awaited. Its outcome reaches the user through the main
				// window's status line.
				_ = SaveSoundsAsync(owner);
				return true;
			case "side-panel":
				SellarenWindowChrome.OpenOrFocus(() => _sidePanelWindow, w => _sidePanelWindow = w, () => new Pluto6SidePanelWindow(this));
				return true;
			default:
				return false;
		}
	}

	/// <summary>The log channels the Log window lists for this machine.</summary>
	public IReadOnlyList<BoardLogChannel> BoardLogChannels => Pluto6EngineLog.DialogChannels;

	/// <summary>Feeds the editor settings to the machine: reel presentation, execution engine, autoplay,</summary>
	/// <remarks>volume, activity logging and play statistics.</remarks>
	public void ApplyBoardSettings(EditorSettings settings)
	{
		ArgumentNullException.ThrowIfNull(settings);
		ReelPresentation.Bind(settings);
		_engine.Engine = ExecutionEngineChoice.FromChoice(settings.EngineChoice);
		var autoplay = Pluto6AutoplayOptions.From(settings);
		_engine.ConfigureAutoplayOptions(autoplay.StopAfterGames, autoplay.StopAtDriftPence, autoplay.CollectBankOnlyAtZeroCredit, autoplay.NudgeTrickMethod);
		_engine.PauseAutoplayDuringTopFeature = autoplay.PauseDuringTopFeature;
		_engine.RestoreAutoplayOffBoards(autoplay.OffStations);
		_engine.Volume = settings.MasterVolume;
		_engine.ActivityLoggingEnabled = settings.LogActivity;
		_engine.RecordPlayStatsEnabled = settings.Logging.PlayStats;
		_engine.PlayStatsFolder = LayoutsLocation.PlayStatsFolder();
	}

	/// <summary>The machine's player-station boards.</summary>
	public IReadOnlyList<int> PlayerStations => _engine.PlayerStationBoards;

	/// <summary>The station the keyboard reaches: the one chosen when it is still a player station, else the</summary>
	/// <remarks>first; <c>null</c> on a machine that has no player station at all.</remarks>
	public int? KeyboardSeat
	{
		// FirstOrDefault(-1) makes -1 mean "no player station", and the >= 0 pattern turns that
		// into null. A chosen seat that is no longer a player station falls back to the first
		// station, e.g. stations [3, 4] with a stale 7 gives 3.
		get => _keyboardBoard is { } board && _engine.PlayerStationBoards.Contains(board)
			? board
			: _engine.PlayerStationBoards.FirstOrDefault(-1) is >= 0 and var first ? first : null;
		set
		{
			// Null, a board that is not a player station, or the seat already chosen are all
			// ignored. KeyboardSeatChanged is raised only on a real change.
			if (value is not { } board || !_engine.PlayerStationBoards.Contains(board) || _keyboardBoard == board)
			{
				return;
			}
			_keyboardBoard = board;
			KeyboardSeatChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	internal event EventHandler? KeyboardSeatChanged;

	/// <summary>Presses or releases a cabinet service on the machine: the clear-memory service goes to the</summary>
	/// <remarks>whole machine, every other service to the given board.</remarks>
	internal void SetServiceInput(string input, bool on, int board) =>
		_engine.SetInputState(input, on, 0, input == "ram-clear" ? -1 : board);

	/// <summary>Presses or releases one of the machine's claimed lines on the given board.</summary>
	internal void SetClaimedLineState(string line, bool on, int board) => _engine.SetClaimedLineState(line, on, board);

	/// <summary>The cabinet door switches fitted on one board, read off the layout's section every time.</summary>
	internal IReadOnlyList<CabinetDoor> CabinetDoorsForBoard(int board) =>
		_section.ToManifest(_machineName).BoardDoors(board);

	/// <summary>Keeps a revised door-switch set for one board in the open layout. The message is the note</summary>
	/// <remarks>the window prints under the switch boxes.</remarks>
	internal string SaveCabinetDoors(int board, IReadOnlyList<CabinetDoor> doors)
	{
		ArgumentNullException.ThrowIfNull(doors);
		var manifest = _section.ToManifest(_machineName);
		var changed = manifest.WithBoardDoors(board, doors);
		// An unchanged instance from WithBoardDoors means there was nothing to change. The section
		// is then left alone and no edit is raised.
		if (!ReferenceEquals(changed, manifest))
		{
			_section = Pluto6BundleSection.From(changed);
			// The host writes the section edit through to the open layout.
			_host.RaiseBoardSectionEdited(new BoardSectionEdit("pluto6", _section.ToElement()));
			return "Now part of the open layout; save the layout to keep it for next time.";
		}

		return "Not changed: the layout has no ROM binding for that board.";
	}

	/// <summary>The board a service-input write targets: the keyboard's seat, else the first board the</summary>
	/// <remarks>machine describes, else 0.</remarks>
	internal int ServiceBoard => KeyboardSeat ?? _engine.DescribeBoards()?.FirstOrDefault().Board ?? 0;

	/// <summary>The ROM as the info window names it: a line saying which is loaded, its path, the head of its</summary>
	/// <remarks>digest and the compact flash root; null when the machine has no ROM path.</remarks>
	internal (string ReadyLine, string Path, string ShortSha256, string CompactFlashPath)? RomIdentity =>
		_engine.RomPath.Length > 0
			? (Path.GetFileName(_engine.RomPath) + " is loaded.", _engine.RomPath, _engine.RomSha256[..Math.Min(16, _engine.RomSha256.Length)], _engine.CompactFlashRoot)
			: null;

	/// <summary>The machine's boards and the cards they carry, as the plugs window lists them.</summary>
	internal IReadOnlyList<(int Board, string CardSha256)> PlugFitmentBoards() => _engine.DescribeBoards();

	/// <summary>The board the window's controls act on: the first player station, else the first board the</summary>
	/// <remarks>machine describes, else 0.</remarks>
	internal int ActiveBoard
	{
		get
		{
			var staffed = _engine.PlayerStationBoards;
			if (staffed is not { Count: > 0 })
			{
				var fitted = _engine.DescribeBoards();
				// Without player stations, the first described board is used, and 0 when there are
				// no boards at all.
				return fitted is { Count: > 0 } ? fitted[0].Board : 0;
			}

			return staffed[0];
		}
	}

	/// <summary>The board's current fitment, for the window to paint its controls from.</summary>
	internal CabinetBoardFitment? PlugFitmentForBoard(int board) => _engine.BoardFitments.FirstOrDefault(fitment => fitment.Board == board);

	/// <summary>Every fitted board's current fitment.</summary>
	internal IReadOnlyList<CabinetBoardFitment> PlugFitments => _engine.BoardFitments;

	/// <summary>The machine's player-station boards.</summary>
	internal IReadOnlyList<int> PlayerStationBoards => _engine.PlayerStationBoards;

	/// <summary>
	/// Asks for confirmation and clears the machine's RAM through the main window, leaving the focus in the asking window.
	/// True when the machine was cleared; false when there is no main window or the operator said not to.
	/// </summary>
	internal async Task<bool> ClearMachineRamAsync(XamlRoot? xamlRoot) =>
		MainWindow.Instance is { } main && await main.ConfirmAndClearRamAsync(returnFocusToSink: false, xamlRoot);

	/// <summary>
	/// Applies a plug fitting to every board given: records it in the open layout's section when the layout
	/// binds those boards, sets it on the engine, and restarts the machine so it boots against the new
	/// fitment. A <c>null</c> or empty fitting restores the recorded one.
	/// </summary>
	/// <returns>What was done, for the window's confirmation line.</returns>
	internal string ApplyPlugFitment(IReadOnlyList<int> boards, PlugFitmentOverride? fitment)
	{
		ArgumentNullException.ThrowIfNull(boards);
		if (boards.Count == 0)
		{
			return "No board to fit.";
		}

		// The fitting is recorded in the layout before the engine gets it and before the reset.
		// This puts the layout note into the outcome text, and the machine restarts on the new
		// fitment.
		var remembered = RecordFitment(boards, fitment);
		foreach (var board in boards)
		{
			_engine.SetFitmentOverride(board, fitment);
		}

		// A null override and an empty one are treated the same: both restore the recorded
		// fitment.
		var change = fitment is null || fitment.IsEmpty ? "Recorded fitment restored" : "Fitment applied";
		var scope = boards.Count > 1 ? " on " + BoardsInWords(boards) : string.Empty;
		var outcome = change + scope + "; power-cycling the machine. " + remembered;
		// The main window restarts the machine; without one, the host is reset directly.
		if (MainWindow.Instance is { } main)
		{
			main.ResetFromBoardWindow(outcome);
		}
		else
		{
			_host.Host.Reset();
		}

		return outcome;
	}

	private string BoardsInWords(IReadOnlyList<int> boards)
	{
		// Station numbers follow the player-station order; a board that is not a player station keeps its board number.
		var staffed = _engine.PlayerStationBoards;
		// Station numbers are 1-based positions in the player-station list, not board numbers.
		// With stations [2, 5], board 5 is "2" and board 7 is "board 7".
		var names = boards
			.Select(board => staffed.ToList().IndexOf(board) is var index and >= 0 ? $"{index + 1}" : $"board {board}")
			.ToList();
		// The "stations" prefix is used only when every entry is a station number. A mixed list
		// like "2 and board 7" is left without a prefix.
		var numeric = names.All(name => !name.StartsWith("board", StringComparison.Ordinal));
		// Three names read "1, 2 and 3", and one name stands alone.
		var list = names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
		return numeric ? "stations " + list : list;
	}

	/// <summary>Records a fitting change in the open layout's section when the layout binds the boards;</summary>
	/// <remarks>otherwise the change is kept for this session only.</remarks>
	/// <returns>What was done, for the window's confirmation line.</returns>
	private string RecordFitment(IReadOnlyList<int> boards, PlugFitmentOverride? fitment)
	{
		var recorded = _section.ToManifest(_machineName);
		var updated = recorded;
		foreach (var board in boards)
		{
			updated = updated.WithBoardFitment(board, fitment);
		}

		// Boards are folded in one at a time, so one section edit covers all of them. An unchanged
		// reference means no board was bound, and the fitting lives only on the engine.
		if (!ReferenceEquals(updated, recorded))
		{
			_section = Pluto6BundleSection.From(updated);
			_host.RaiseBoardSectionEdited(new BoardSectionEdit("pluto6", _section.ToElement()));
			return "It is now part of the open layout; save the layout to keep it for next time.";
		}

		return "It is kept for this session only: the layout has no ROM binding for that board.";
	}
}
