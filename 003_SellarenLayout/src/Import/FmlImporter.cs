using System.Globalization;
using System.Text.Json;
using Sellaren.Core.Money;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import.Fml;

namespace Sellaren.Layout.Import;

/// <summary>
/// Reads an FML layout, or a DAT form, with an optional SelriDor sidecar, and converts it to a
/// <see cref="LayoutDocument"/>.
///
/// Every convertible component becomes an element: reel windows with their symbols, discs,
/// displays, switches with their keys, lamps with their pictures. Each is tied to the board
/// the file drives (<see cref="IFmlBoardBinding"/>).
///
/// The report names everything set aside rather than converted, so nothing is dropped without
/// being accounted for.
/// </summary>
public sealed partial class FmlImporter
{
	/// <summary>The face colour where the file gives none.</summary>
	public const string ButtonFace = "#FFF0F0F0";

	/// <summary>The colour of a lit lamp where the file gives none.</summary>
	private const string LampYellow = "#FFFFFF00";

	/// <summary>Pixels a reel's window shows per symbol.</summary>
	private const double ReelHeightPerSymbol = 52;

	/// <summary>
	/// The lamp number the file writes where an RGB LED is driven through its LED channel
	/// rather than through lamps.
	/// </summary>
	private const int MultiplexedLine = -2;

	private readonly IFmlDecryptor _decryptor;

	public FmlImporter(IFmlDecryptor? decryptor = null)
		=> _decryptor = decryptor ?? new EclFmlDecryptor();

	/// <summary>Whether a path names a game layout file this importer reads: an FML or a DAT.</summary>
	public static bool IsLayoutFile(string path)
	{
		// Only a null path gives a null extension; a path without one gives an empty string, which
		// fails both tests.
		var extension = Path.GetExtension(path);
		return extension is not null && (extension.Equals(".fml", StringComparison.OrdinalIgnoreCase) || extension.Equals(".dat", StringComparison.OrdinalIgnoreCase));
	}

	public FmlImport Import(string path, IFmlBoardBinding board)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(path);

		var bytes = File.ReadAllBytes(path);
		// The container check comes first, so a file that is not an ECL container is reported as
		// such rather than as a decryption failure.
		if (!EclFmlDecryptor.IsEclContainer(bytes))
		{
			throw new InvalidDataException($"{Path.GetFileName(path)} is not an ECL layout container.");
		}

		byte[] decoded;
		try
		{
			decoded = _decryptor.Decrypt(bytes);
		}
		catch (System.Security.Cryptography.CryptographicException exception)
		{
			// Decryption failures surface as invalid data, naming the file.
			throw new InvalidDataException($"{Path.GetFileName(path)} could not be decrypted: {exception.Message}", exception);
		}

		// The components, converted from the decrypted bytes.
		var imported = ImportDecoded(decoded, board, Path.GetFileName(path));

		// A SelriDor sidecar beside the file, where there is one, is applied over the import.
		var settings = SelriDorSidecar.TryLoadFor(path, out var warning);
		// The sidecar's warning is noted even when no settings were loaded.
		if (warning is not null)
		{
			imported.Report.Note(warning);
		}

		return settings is null ? imported : SelriDorLayoutSettings.Apply(imported, settings, board);
	}

	/// <summary>
	/// Converts an already-decrypted machine file. Kept separate from the I/O so the conversion
	/// is fully testable from captured bytes.
	/// </summary>
	public static FmlImport ImportDecoded(byte[] decoded, IFmlBoardBinding board, string sourceName = "layout")
	{
		ArgumentNullException.ThrowIfNull(decoded);
		ArgumentNullException.ThrowIfNull(board);

		var report = new FmlImportReport { Source = sourceName };
		var sections = FmlSections.Read(decoded);

		// A form file carries its component list and its artwork in separate parts; any other
		// file is a stream of components with the artwork in the same bytes.
		IReadOnlyList<FmlRecord> records;
		var artwork = decoded;
		var isForm = FmlDatForm.IsForm(decoded, sections);
		if (isForm)
		{
			(records, artwork) = FmlDatForm.Read(decoded, sections, report);
		}
		else
		{
			// The plain reader is used unless the board declares extra fields to read.
			records = board.ExtraCommonU32.Count == 0 && board.ExtraCommonU8.Count == 0 && board.ExtraSpecific.Count == 0
				? FmlStreamReader.Read(decoded, sections.End)
				: FmlStreamReader.Read(decoded, sections.End, board.ExtraCommonU32, board.ExtraCommonU8, board.ExtraSpecific);
		}

		report.Note(FormattableString.Invariant($"{sourceName}: {decoded.Length:N0} bytes, {records.Count} components"));

		// Picture names are compared ignoring case, so two names that differ only in case are the
		// same picture.
		var pictures = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
		var art = new FmlArtwork(artwork, pictures, report);

		// The setup component (type 1) gives the canvas size and the background colour.
		string? background = null;

		// The reel symbol pictures by stop key, shared by every reel.
		var theme = new Dictionary<int, string>();

		// The canvas size, until the setup component gives it.
		double canvasWidth = 800, canvasHeight = 600;

		// The elements placed so far, in drawing order.
		var placed = new List<LayoutElement>();

		// The ids of the controls that close the board's start input.
		var startInputs = new HashSet<string>(StringComparer.Ordinal);

		// The ids of the elements each component became, so the keyboard reading (which wants
		// a drawn element to label) can name them.
		var componentIds = new List<string>[records.Count];
		// index starts at -1 so the first closeComponent call, made before any component is read,
		// records nothing.
		int index = -1, before = 0;
		void closeComponent()
		{
			if (index >= 0)
			{
				// Only elements placed on the face are recorded. Parked controls are added to this
				// list later.
				componentIds[index] = [.. placed
					.Skip(before)
					.Select(static e => e.Id)];
			}
		}

		// A control on the board's start input.
		bool IsStartButton(FmlRecord r)
			=> board.StartInput is { } start && r.Common.ContainsKey(24) && r.Int(24) == start;

		var parked = new List<(FmlRecord Record, ButtonElement Button, int Index)>();
		foreach (var record in records)
		{
			// Closing the previous component must come before index and before move on: it records
			// every element placed since that component began, including a canvas's panel pictures
			// and a block's digits.
			closeComponent();
			index++;
			before = placed.Count;

			if (record.Unparsed is { } unparsed)
			{
				// The text from " at " onward is cut off, so the same shape counts under one key
				// wherever it occurs. Text that begins with " at " is kept whole.
				var at = unparsed.IndexOf(" at ", StringComparison.Ordinal);
				var shape = at > 0 ? unparsed[..at] : unparsed;
				var key = $"type {record.Type} ({shape})";
				report.Partial[key] = report.Partial.GetValueOrDefault(key) + 1;
			}

			if (record.Type == 1)
			{
				// The canvas is width from field 4 and height from field 3, as for every other
				// component.
				canvasWidth = record.Int(4);
				canvasHeight = record.Int(3);
				background = record.SpecificColour(1) is { } colour ? Opaque(colour) : ButtonFace;

				// The panel picture behind the whole face, kept with its own transparency.
				if (art.Size(record.Image(3)) is var (panelWidth, panelHeight))
				{
					var image = art.Add(record.Image(3), "panel.png", FmlArtwork.Key.None, null, opaque: false);
					if (image is not null)
					{
						placed.Add(new BackgroundElement
						{
							Id = Id(placed),
							Name = "Panel",
							Image = image,
							Fit = ImageFit.Fill,
							X = record.SpecificInt(10, 0),
							Y = record.SpecificInt(11, 0),
							Width = panelWidth,
							Height = panelHeight,
						});
						Count(report, placed[^1]);
					}
				}

				// The picture drawn over the panel, where the file carries one.
				if (record.Common.TryGetValue(54, out var overlaySource) && overlaySource is FmlImage overlay
					&& art.Size(overlay) is var (overlayWidth, overlayHeight)
					&& art.Add(overlay, "panel-overlay.png", FmlArtwork.Key.None, null, opaque: false) is { } overlayImage)
				{
					placed.Add(new StaticImageElement
					{
						Id = Id(placed),
						Name = "Panel overlay",
						Image = overlayImage,
						Fit = ImageFit.Fill,
						X = record.SpecificInt(10, 0),
						Y = record.SpecificInt(11, 0),
						Width = overlayWidth,
						Height = overlayHeight,
					});
					Count(report, placed[^1]);
				}

				report.Outcome(new(record.Offset, record.Type, "canvas", null, record.Unparsed));
				continue;
			}

			// A seven-segment block becomes one segment display per digit it can place; the
			// digits that fall off the canvas are left out.
			if (record.Type == 28)
			{
				var notes = FmlSevenSegmentBlock.Convert(record, board, report);
				// A digit is kept where any part of it overlaps the canvas. Only digits wholly
				// outside it are dropped.
				foreach (var note in notes.Where(display => display.X + display.Width > 0 && display.Y + display.Height > 0 && display.X < canvasWidth && display.Y < canvasHeight))
				{
					placed.Add(note with
					{
						Id = Id(placed),
						// The component's visibility flag: 0 hides it in play.
						HideInViewMode = record.Int(7, 1) == 0,
					});
					Count(report, placed[^1]);
				}

				if (notes.Count == 0)
				{
					var note = $"type {record.Type}";
					report.Skip(note);
				}

				report.Outcome(new(record.Offset, record.Type, notes.Count == 0 ? null : nameof(SegmentDisplayElement), notes.Count == 0 ? $"type {record.Type}" : null, record.Unparsed));
				continue;
			}

			// A component wholly outside the canvas is not on the face the player sees.
			var offCanvas = record.Int(1) + record.Int(4) <= 0 || record.Int(2) + record.Int(3) <= 0
				|| record.Int(1) >= canvasWidth || record.Int(2) >= canvasHeight;

			// The parked flag only stops a type 20 switch from starting closed. It is never set
			// for a form file.
			var converted = Convert(record, board, art, theme, report, offCanvas && !isForm, out var componentLamp);
			if (converted is null)
			{
				var note = $"type {record.Type}";
				report.Skip(note);
				report.Outcome(new(record.Offset, record.Type, null, note, record.Unparsed));
				continue;
			}

			// Position and size always come from the common fields here, over whatever Convert
			// set. Field 4 is the width and field 3 the height, throughout.
			converted = converted with
			{
				Id = Id(placed),
				X = record.Int(1),
				Y = record.Int(2),
				Width = record.Int(4),
				Height = record.Int(3),
				// The component's visibility flag: 0 hides it in play.
				HideInViewMode = converted.HideInViewMode || record.Int(7, 1) == 0,
			};

			// A working control off the canvas is kept, hidden in play, so its key still
			// works it; it is placed after the loop (KeepParkedControls).
			if (offCanvas && converted is ButtonElement reroof && Works(reroof))
			{
				// The component index is kept so KeepParkedControls can add the element's id to
				// that component's list.
				parked.Add((record, reroof with { HideInViewMode = true }, index));
				continue;
			}

			if (offCanvas)
			{
				SkipOffCanvas(record, report);
				continue;
			}

			placed.Add(converted);
			// Start buttons are recorded only once placed. Parked ones are recorded in
			// KeepParkedControls.
			if (converted is ButtonElement && IsStartButton(record))
			{
				startInputs.Add(converted.Id);
			}
			Count(report, converted);
			report.Outcome(new(record.Offset, record.Type, converted.GetType().Name, null, record.Unparsed));

			// The overlay is added straight after its element, so it is drawn over it, and it
			// follows the element's visibility.
			if (componentLamp is not null)
			{
				placed.Add(new StaticImageElement
				{
					Id = Id(placed),
					Name = converted.Name + " overlay",
					Image = componentLamp,
					Fit = ImageFit.Fill,
					X = converted.X,
					Y = converted.Y,
					Width = converted.Width,
					Height = converted.Height,
					HideInViewMode = converted.HideInViewMode,
				});
				Count(report, placed[^1]);
			}
		}

		// The last component has no following iteration to close it.
		closeComponent();

		// This runs before the video screens are moved, because it keeps indices into placed and
		// writes through them.
		KeepParkedControls(parked, placed, report, IsStartButton, startInputs, (at, id) =>
		{
			// A parked control kept on the face belongs to its component too.
			componentIds[at] = [.. componentIds[at] ?? [], id];
		});

		// Video screens last, so they are painted over everything else: the layout document
		// paints elements in the order they come.
		var reelsFirst = placed.OfType<VideoScreenElement>().ToArray();
		if (reelsFirst.Length > 0)
		{
			placed.RemoveAll(e => e is VideoScreenElement);
			placed.AddRange(reelsFirst);
		}

		// The machine's name and its game's, from the file's sections. A blank field leaves
		// both unset.
		string? machineName = null, gameName = null;
		var name = sections.Text(12);
		if (!string.IsNullOrWhiteSpace(name))
		{
			(machineName, gameName) = FmlSections.SplitGameName(name);
		}

		var document = new FmlImport(machineName, gameName, canvasWidth, canvasHeight, background ?? ButtonFace, placed, theme, pictures, report)
		{
			ClosedSwitches = ClosedSwitches(records),
			ReelSteps = ReelSteps(records),
			StartButtons = startInputs,
			TakenCoins = board.TakenCoins,
		};

		// The recognised records, in file order, with the element each became: the keyboard
		// reading (FmlKeyboard) works this list rather than re-opening the file.
		document.Components = [.. records.Select((record, i) => new FmlComponent(i, record.Type, (int)record.Int(1), (int)record.Int(2), (int)record.Int(4), (int)record.Int(3), ComponentNumber(record), record.Caption, componentIds[i] ?? []))];
		FmlImportCapture.Record(document);

		return document;
	}

	/// <summary>
	/// Keeps the working controls parked off the canvas, hidden in play. A control that does
	/// the same as one already on the face gives that one its key instead of being added a
	/// second time.
	/// </summary>
	private static void KeepParkedControls(List<(FmlRecord Record, ButtonElement Button, int Index)> parked, List<LayoutElement> elements, FmlImportReport report, Func<FmlRecord, bool> onStart, HashSet<string> starts, Action<int, string> placedFor)
	{
		// Controls already on the face, by what they do, so a parked control adds its key to
		// the one it would be a second copy of rather than sitting beside it.
		var byFunction = new Dictionary<string, int>(StringComparer.Ordinal);
		// Only the first control on the face for each function is recorded. A later parked copy
		// then merges into that one.
		for (var i = 0; i < elements.Count; i++)
		{
			if (elements[i] is ButtonElement onFace && Works(onFace))
			{
				byFunction.TryAdd(Function(onFace), i);
			}
		}

		var kept = 0;
		foreach (var (record, button, at) in parked)
		{
			// A merged parked control adds no element, so its start input is not recorded: the
			// control on the face already stands for it.
			if (byFunction.TryGetValue(Function(button), out var keep))
			{
				// Only a key the control on the face lacks is carried over, and never onto a
				// control that takes money.
				if (elements[keep] is ButtonElement existing && existing.Key is null && button.Key is not null && !TakesMoney(existing))
				{
					// The with-copy keeps the existing id, so componentIds and startInputs still
					// name it.
					elements[keep] = existing with { Key = button.Key };
				}

				SkipOffCanvas(record, report);
			}
			else
			{
				var unclipped = button with { Id = Id(elements) };
				// A kept parked control is registered too, so a later parked copy of it merges
				// into it instead of being added again.
				byFunction.TryAdd(Function(unclipped), elements.Count);
				elements.Add(unclipped);
				placedFor(at, unclipped.Id);
				if (onStart(record))
				{
					starts.Add(unclipped.Id);
				}

				Count(report, unclipped);
				report.Outcome(new(record.Offset, record.Type, unclipped.GetType().Name, null, record.Unparsed));
				kept++;
			}
		}

		if (kept > 0)
		{
			report.Note($"{kept:N0} control(s) parked off the canvas kept, hidden in play; their keys and the service switches still work them");
		}
	}

	/// <summary>Whether a control does anything: closes an input, or takes money.</summary>
	private static bool Works(ButtonElement b) => b.Input is not null || TakesMoney(b);

	/// <summary>Whether a control takes money: a coin or a note, by denomination or by pence.</summary>
	private static bool TakesMoney(ButtonElement b) => b.Coin is not null || b.CoinPence is not null || b.Note is not null || b.NotePence is not null;

	/// <summary>What a control does, for telling a second copy of one already on the face from a different control.</summary>
	private static string Function(ButtonElement b) => TakesMoney(b)
		? FormattableString.Invariant($"money|{b.Coin}|{b.CoinPence}|{b.Note}|{b.NotePence}")
		: FormattableString.Invariant($"input|{b.Input}");

	private static void SkipOffCanvas(FmlRecord r, FmlImportReport report)
	{
		var key = FormattableString.Invariant($"type {r.Type} off the canvas");
		report.Skip(key);
		report.Outcome(new(r.Offset, r.Type, null, key, r.Unparsed));
	}

	/// <summary>The inputs of the switches the layout file has closed at power-on, in order.</summary>
	public static int[] ReadClosedSwitches(string path)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(path);

		var bytes = File.ReadAllBytes(path);
		if (!EclFmlDecryptor.IsEclContainer(bytes))
		{
			throw new InvalidDataException($"{Path.GetFileName(path)} is not an ECL layout container.");
		}

		var decoded = new EclFmlDecryptor().Decrypt(bytes);
		var sections = FmlSections.Read(decoded);
		// A form file is read as a form; anything else as a stream without board-specific fields.
		return ClosedSwitches(FormRecords(decoded, sections) ?? FmlStreamReader.Read(decoded, sections.End));
	}

	/// <summary>The recognised component records of an already-decrypted file, in file order; null where the file is not a form.</summary>
	public static IReadOnlyList<FmlRecord>? FormRecords(byte[] decoded, FmlSections sections)
	{
		ArgumentNullException.ThrowIfNull(decoded);
		ArgumentNullException.ThrowIfNull(sections);
		return FmlDatForm.IsForm(decoded, sections) ? FmlDatForm.Read(decoded, sections, new()).Item1 : null;
	}

	/// <summary>The inputs of the switches the records have closed at power-on, in order.</summary>
	public static int[] ClosedSwitchesOf(IReadOnlyList<FmlRecord> records)
	{
		ArgumentNullException.ThrowIfNull(records);
		return ClosedSwitches(records);
	}

	/// <summary>
	/// Only type 20 switches with specific field 1 set to 1 and an input field count. Inputs are
	/// de-duplicated and sorted: 12, 3, 12 gives [3, 12].
	/// </summary>
	private static int[] ClosedSwitches(IReadOnlyList<FmlRecord> records)
		=> [.. records
			.Where(r => r.Type == 20 && r.SpecificInt(1) == 1 && r.Common.ContainsKey(24))
			.Select(r => (int)r.Int(24))
			.Distinct()
			.Order()];

	/// <summary>
	/// The number a component is found by: a reel, disc, band or digit by its own number, a
	/// lamp-driven component by the first lamp it names (else its own number, where positive),
	/// a switch by its input where it has one.
	/// </summary>
	private static int? ComponentNumber(FmlRecord r) => r.Type switch
	{
		3 or 6 or 8 or // a reel, a disc, a band
		14 => (int)r.Int(5), // a digit
		4 or 18 or 38 => r.LampList.Where(l => l >= 0).Select(l => (int?)l).FirstOrDefault() ?? (r.Int(5) > 0 ? (int)r.Int(5) : null),
		5 or 20 => r.Int(23) != 0 ? (int)r.Int(24) : (int)r.Int(5),
		28 => r.LampList.Where(l => l >= 0).Select(l => (int?)l).FirstOrDefault(),
		_ => null,
	};

	/// <summary>How many steps each reel and disc turns, by reel number.</summary>
	private static Dictionary<int, int> ReelSteps(IReadOnlyList<FmlRecord> records)
	{
		var steps = new Dictionary<int, int>();
		foreach (var r in records.Where(r => r.Type is 3 or 6))
		{
			// A reel's step count sits at 5, a disc's at 1.
			steps.TryAdd((int)r.Int(5), (int)r.SpecificInt(r.Type == 3 ? 5 : 1, 96));
		}

		return steps;
	}

	/// <summary>Converts one component, or returns null when it is not one we can place as a panel part.</summary>
	private static LayoutElement? Convert(FmlRecord r, IFmlBoardBinding board, FmlArtwork art, Dictionary<int, string> theme, FmlImportReport report, bool parked, out string? discOverlay)
	{
		discOverlay = null;

		// The first two lamps the component names.
		var lamps = r.LampList.Where(l => l >= 0).ToArray();
		var first = lamps.Length == 0 ? null : LampOf(r, board, lamps[0]);
		var second = lamps.Length > 1 ? LampOf(r, board, lamps[1]) : null;
		var caption = r.Caption?.Replace("\r\n", "\n", StringComparison.Ordinal);
		var input = r.Common.ContainsKey(24) ? (int?)r.Int(24) : null;
		// The key is field 22 where it lies in 1 to 255. Otherwise it is field 43, but only where
		// field 42 is non-zero and 43 lies in that range. Anything else leaves the control without
		// a key.
		var key = r.Int(22) is > 0 and < 256 ? new KeyChord((int)r.Int(22)) : r.Int(42) != 0 && r.Int(43) is > 0 and < 256 ? new KeyChord((int)r.Int(43)) : null;
		var font = r.Common.TryGetValue(39, out var f) ? f as FmlFont : null;
		var group = FormattableString.Invariant($"t{r.Type}-{r.Int(5)}");

		switch (r.Type)
		{
			case 4:
				{
					// A note button: named by the note it takes.
					if (NotePence(r, caption) is { } pence)
					{
						// The pounds in the fallback name use integer division: 2000 pence gives
						// "Note £20".
						var legend = new ButtonElement { Name = Line(caption) ?? FormattableString.Invariant($"Note £{pence / 100}"), Lamp = first, Key = key, OnImage = art.AddFrame(r.Image(1), group + "-on.png", Box(r), 0, FmlArtwork.Key.Green, r.SpecificColour(5)), OffImage = art.AddFrame(r.Image(3), group + "-off.png", Box(r), 0, FmlArtwork.Key.Green, r.SpecificColour(5)) };
						return AsNote(board.BindButton(r, Legend(legend, caption, font), input, null), pence);
					}

					if (input is not null)
					{
						var press = r.Int(23) != 0;
						// The held frames (frame 1) are made only where field 23 is non-zero.
						var legend = new ButtonElement { Name = Label(caption, input) ?? InputName(r, input), Lamp = first, Key = key, Inverted = Inverted(r), OnImage = art.AddFrame(r.Image(1), group + "-on.png", Box(r), 0, FmlArtwork.Key.Green, r.SpecificColour(5)), OffImage = art.AddFrame(r.Image(3), group + "-off.png", Box(r), 0, FmlArtwork.Key.Green, r.SpecificColour(5)), PressedOnImage = press ? art.AddFrame(r.Image(1), group + "-on-held.png", Box(r), 1, FmlArtwork.Key.Green, r.SpecificColour(5)) : null, PressedOffImage = press ? art.AddFrame(r.Image(3), group + "-off-held.png", Box(r), 1, FmlArtwork.Key.Green, r.SpecificColour(5)) : null };
						return board.BindButton(r, Legend(legend, caption, font), input, board.CoinPence(r, Coin(r, caption)));
					}

					// No input, and not a note: a lamp, a picture or a caption.
					return Lamp(r, board, first, second, caption, font, art, group);
				}

			case 5:
				{
					// A button with lit and dim lens colours and its own pictures.
					return new ButtonElement
					{
						Name = Label(caption, input) ?? InputName(r, input),
						Lamp = first,
						Key = key,
						LitColour = r.SpecificColour(2) is { } lit ? Opaque(lit) : null,
						DimColour = r.SpecificColour(3) is { } dim ? Opaque(dim) : null,
						OnImage = art.Add(r.Image(5), group + "-on.png", FmlArtwork.Key.Green, null, opaque: false),
						OffImage = art.Add(r.Image(6) ?? r.Image(11) ?? r.Image(7), group + "-off.png", FmlArtwork.Key.Green, null, opaque: false),
						BorderColour = "#FF000000",
						Inverted = Inverted(r),
					} switch
					{
						// The note check comes first, so a note button is never bound as a plain
						// button.
						var button when NotePence(r, caption) is { } pence => AsNote(board.BindButton(r, Legend(button, caption, font), input, board.CoinPence(r, Coin(r, caption))), pence),
						var button => board.BindButton(r, Legend(button, caption, font), input, board.CoinPence(r, Coin(r, caption))),
					};
				}
			case 20:
				return new ButtonElement
				{
					Name = Label(caption, input) ?? FormattableString.Invariant($"Switch {input}"),
					Key = key,
					Toggle = true,
					// Closed at power-on where the file says so, unless the switch is parked
					// off the canvas.
					ClosedAtPowerOn = !parked && r.SpecificInt(1) == 1,
					Inverted = Inverted(r),
				} switch
				{
					var button => board.BindButton(r, Legend(button, caption, font), input, null),
				};

			case 3:
				{
					var reel = Reel(r, board, art, theme, report);
					// The glass picture is named with the 1-based reel number: reel 0 gives
					// reel1-glass.png.
					discOverlay = reel is null ? null : art.ReelGlass(r.Image(28), r.Common.TryGetValue(54, out var o) ? o as FmlImage : null, (int)r.Int(4), (int)r.Int(3), FormattableString.Invariant($"reel{r.Int(5) + 1}-glass.png"));
					return reel;
				}

			case 8:
				// A band reel.
				return FmlBandReel.Convert(r, board, art, theme, report);

			case 14:
				{
					if (board.LampDigits && r.LampList.Any(l => l >= 0))
					{
						// A digit whose segments are lamps.
						return new LampSegmentDisplayElement
						{
							Name = FormattableString.Invariant($"Digit {r.Int(5)}"),
							// The digit's own segment lamps, in the fixed order the file writes
							// them in; no lamp means no segment.
							Digits = [new LampSegmentDigit
							{
								// Segment i takes lamp i of the list, for eight positions. A
								// missing or negative lamp leaves that segment null.
								Segments = [.. Enumerable.Range(0, 8).Select(i => i < r.LampList.Count && r.LampList[i] >= 0 ? board.Lamp(r.LampList[i]) : null)],
							}],
							GlassColour = r.SpecificColour(5) is { } glassPlane ? Opaque(glassPlane) : null,
							GlowColour = r.SpecificColour(6) is { } glowLit ? Opaque(glowLit) : "#FFFF0000",
						};
					}

					// A digit the board does not drive is skipped and reported as such.
					if (board.Digit((int)r.Int(5)) is not var (channel, start))
					{
						return null;
					}

					return new SegmentDisplayElement
					{
						Name = FormattableString.Invariant($"Digit {r.Int(5)}"),
						Channel = channel,
						Digits = 1,
						DigitOffset = start,
						Bezel = false,
						BackgroundColour = r.SpecificColour(5) is { } plane ? Opaque(plane) : null,
						LitColour = r.SpecificColour(6) is { } lit ? Opaque(lit) : "#FFFF0000",
						UnlitColour = r.SpecificColour(7) is { } unlit ? Opaque(unlit) : null,
					};
				}

			case 7:
			case 25:
				// The alphanumeric displays; type 25 is drawn with vector segments.
				return new AlphaDisplayElement { Name = "Alpha display", Cells = (int)r.SpecificInt(r.Type == 7 ? 3 : 4, 16), GlowColour = r.SpecificColour(1) is { } glow ? Opaque(glow) : null, GlassColour = r.Type == 25 && r.SpecificColour(3) is { } cover ? Opaque(cover) : null, Segments = r.Type == 25 ? VectorAlphaSegments(r) : null };

			case 10:
				if (string.IsNullOrWhiteSpace(caption))
				{
					// A box with no caption is kept only where it is filled with a colour.
					return r.SpecificInt(2, 1) == 0 && r.SpecificColour(1) is { } masked
						? new TextLabelElement { Name = "Box", Text = string.Empty, BackgroundColour = Opaque(masked) }
						: null;
				}

				return new TextLabelElement { Name = Line(caption), Text = caption, FontSize = Pixels(font) ?? 11, FontFamily = Family(font), Colour = FontColour(font) ?? "#FF000000", Bold = font is not null && (font.Style & 1) != 0, Italic = font is not null && (font.Style & 2) != 0, BackgroundColour = r.SpecificInt(2) == 0 && r.SpecificColour(1) is { } back ? Opaque(back) : null, Lamp = first };

			case 11:
			case 27:
				{
					// A picture, with the overlay the file carries drawn over it where it has one.
					var file = r.Image(r.Type == 11 ? 2 : 3);
					// Only a type 11 picture with specific field 1 set uses specific colour 5 as
					// its transparent colour.
					var transparent = r.Type == 11 && r.SpecificInt(1) != 0 ? r.SpecificColour(5) : null;

					// Where no combined picture can be made, the plain picture is used without the
					// overlay.
					var source = art.PictureWithOverlay(file, transparent, r.Common.TryGetValue(54, out var overlayPicture) ? overlayPicture as FmlImage : null, (int)r.Int(4), (int)r.Int(3), group + ".png")
						?? art.Add(file, group + ".png", FmlArtwork.Key.None, transparent);

					if (source is null)
					{
						// A picture with no readable bitmap is skipped.
						report.Note($"picture at {r.Offset:X} has no readable bitmap; skipped");
						return null;
					}

					return new StaticImageElement { Name = "Picture", Image = source, Fit = ImageFit.Fill };
				}

			case 6:
				// A disc reel, where its artwork can be drawn; otherwise what the board makes of it.
				{
					if (Disc(r, board, art, group) is var (disc, glass))
					{
						discOverlay = glass;
						return disc;
					}

					return board.BoardElement(r);
				}

			case 38:
				// An RGB LED, where it names lamps or an LED channel.
				return RgbLed(r, board) ?? board.BoardElement(r);

			default:
				return board.BoardElement(r);
		}
	}

	/// <summary>
	/// A disc reel drawn from its artwork, with the picture drawn over it; null where the disc
	/// has no drawable artwork.
	/// </summary>
	private static (ReelElement Disc, string? Glass)? Disc(FmlRecord r, IFmlBoardBinding board, FmlArtwork art, string stem)
	{
		var number = (int)r.Int(5);
		var width = (int)r.Int(4);
		var height = (int)r.Int(3);

		var (composite, glass) = art.AddDisc(r.Image(14), [r.Image(15), r.Common.TryGetValue(54, out var painted) ? painted as FmlImage : null], width, height, stem + "-disc.png", stem + "-disc-over.png");
		if (composite is null)
		{
			return null;
		}

		// The disc turns backwards where the file says so, against the board's own direction.
		var machine = r.Int(64) != 0 || r.SpecificInt(18) != 0;
		return (new ReelElement
		{
			Name = FormattableString.Invariant($"Disc {number + 1}"),
			ReelIndex = number,
			Style = ReelStyle.Disc,
			DiscImage = composite,
			DiscPointerDegrees = DiscGeometry.Normalise(-r.SpecificInt(5)),
			Reversed = machine != board.ReelPositionsRunBackwards,
			SymbolsInView = 1,
			ShowPayline = false,
			WindowColour = "#00000000",
			FrameColour = "#00000000",
		}, glass);
	}

	/// <summary>
	/// An RGB LED: either one LED channel, where its first lamps carry the LED marker, or up to
	/// three lamps blended into one lens. Null where it names neither.
	/// </summary>
	private static LampElement? RgbLed(FmlRecord r, IFmlBoardBinding board)
	{
		var list = r.LampList;
		string? colour(int id) => r.SpecificColour(id) is { } value ? Opaque(value) : null;

		// The LED channel is used only where every one of the first four entries, or all entries
		// where there are fewer than four, are the multiplexed marker, and the record has a
		// number.
		if (r.Common.TryGetValue(57, out var field) && field is int[] { Length: > 0 } channels
			&& channels.Take(4).All(l => l == MultiplexedLine) && r.Common.ContainsKey(5))
		{
			var number = r.Int(5);
			// The range check keeps the cast to int within int's range.
			if (number is >= 0 and < int.MaxValue && board.Led((int)number) is { } led)
			{
				return new LampElement
				{
					Name = FormattableString.Invariant($"RGB LED (LED {number})"),
					Lamp = led,
					Filled = true,
					OnColour = "#FFFFFFFF",
					OffColour = colour(2) ?? "#FF313131",
					Shape = LampShape.Circle,
					BloomRadius = 0,
				};
			}
		}

		// Up to three lamps are used. A gap is null, and an unnamed lamp stands in where the first
		// one is missing but a later one is present.
		var lines = Enumerable.Range(0, 3).Select(i => i < list.Count && list[i] >= 0 ? board.Lamp(list[i]) : null).ToArray();
		if (lines.All(l => l is null))
		{
			return null;
		}

		var last = Array.FindLastIndex(lines, l => l is not null);
		return new LampElement
		{
			Name = FormattableString.Invariant($"RGB LED {list.FirstOrDefault(l => l >= 0)}"),
			Lamp = lines[0] ?? LampBinding.Named(string.Empty),
			Filled = true,
			OnColour = colour(9) ?? "#FFFF0000",
			OffColour = colour(2) ?? "#FF313131",
			Blend = last >= 1 ? [.. Enumerable.Range(1, last).Select(i => new LampBlend { Lamp = lines[i] ?? LampBinding.Named(string.Empty), LitColour = colour(9 + (1 << i) - 1) })] : null,
			MixColours = [null, .. Enumerable.Range(9, 7).Select(colour)],
			Shape = LampShape.Circle,
			BloomRadius = 0,
		};
	}

	/// <summary>
	/// A component with no input: a picture or a caption where it names no lamp, otherwise a
	/// lamp drawn from its pictures, or a filled lens where it has none.
	/// </summary>
	private static LayoutElement? Lamp(FmlRecord r, IFmlBoardBinding board, LampBinding? first, LampBinding? second, string? caption, FmlFont? font, FmlArtwork art, string stem)
	{
		var transparent = r.SpecificColour(5);
		var on = art.AddFrame(r.Image(1), stem + "-on.png", Box(r), 0, FmlArtwork.Key.Green, transparent);
		var off = art.AddFrame(r.Image(3), stem + "-off.png", Box(r), 0, FmlArtwork.Key.Green, transparent);

		if (first is null)
		{
			if ((off ?? on) is { } picture)
			{
				return new StaticImageElement { Name = Line(caption) ?? "Picture", Image = picture, Fit = ImageFit.Fill };
			}

			if (!string.IsNullOrWhiteSpace(caption))
			{
				return new TextLabelElement { Name = Line(caption), Text = caption, FontSize = Pixels(font) ?? 11, FontFamily = Family(font), Colour = FontColour(font) };
			}

			return null;
		}

		var outlined = r.SpecificInt(8, 1) != 0;
		var overlay = MaskOverlay(r, art, stem);

		// A lamp with a picture for each of several lamps.
		if (on is not null && PictureLines(r, board, art, stem, transparent, on) is { } pictureLines)
		{
			return new LampElement
			{
				Name = Line(caption) ?? FormattableString.Invariant($"Lamp {r.Int(5)}"),
				Lamp = LampBinding.Named(string.Empty),
				OnImage = on,
				OffImage = off,
				Lines = pictureLines,
				BloomRadius = 0,
			};
		}

		if (on is not null)
		{
			// The second lamp is kept only where its picture could be made. A blended lamp gets no
			// mask from picture 18.
			var secondOn = second is null ? null : art.AddFrame(r.Image(2), stem + "-on2.png", Box(r), 0, FmlArtwork.Key.Green, transparent, Blended(r) ? null : r.Image(18));
			return new LampElement
			{
				Name = Line(caption) ?? FormattableString.Invariant($"Lamp {r.Int(5)}"),
				Lamp = first,
				OnImage = on,
				OffImage = off,
				SecondLamp = secondOn is null ? null : second,
				SecondOnImage = secondOn,
				Overlay = overlay,
				BloomRadius = 0,
			};
		}

		// No pictures: a filled lens with its caption.
		var textColour = FontColour(font) ?? "#FF000000";
		var shape = Shape(r.SpecificInt(10));
		// Where the record has no caption, text field 38 is used instead. Its font, field 25, sets
		// the size only in that case.
		var text = caption ?? WideCaption(r, 38);
		var size = (caption is null && text is not null ? Pixels(SpecificFont(r, 25)) : null) ?? Pixels(font) ?? 11;
		return new LampElement
		{
			Name = Line(text) ?? FormattableString.Invariant($"Lamp {r.Int(5)}"),
			Lamp = first,
			Caption = text,
			Filled = true,
			OnColour = r.SpecificColour(4) is { } lit ? Opaque(lit) : LampYellow,
			OffColour = r.SpecificColour(6) is { } unlit ? Opaque(unlit) : ButtonFace,
			ExtraLamps = ColourLamps(r, board, size),
			Shape = shape,
			OnTextColour = textColour,
			OffTextColour = textColour,
			FontFamily = Family(font),
			FontSize = size,
			BorderColour = outlined ? "#FF000000" : "#00000000",
			BorderThickness = LampShapeOutline.IsFigure(shape) ? 2 : 1,
			CornerRadius = r.SpecificInt(10) == 2 ? Math.Max(1, r.SpecificInt(11)) : 0.01,
			Overlay = overlay,
			BloomRadius = 0,
		};
	}

	/// <summary>
	/// The picture each of a lamp's lamps lights, where it has at least three (or blends its
	/// pictures); null where there are none.
	/// </summary>
	private static IReadOnlyList<LampPictureLine>? PictureLines(FmlRecord r, IFmlBoardBinding board, FmlArtwork art, string stem, uint? transparent, string on)
	{
		var blended = Blended(r);
		var list = r.LampList;
		var count = Math.Min(list.Count, LampPictureIds.Length);
		// An unblended lamp needs at least three named lamps among the first twelve. With fewer,
		// the record is drawn as a single lamp.
		if (!blended && list.Take(count).Count(l => l >= 0) < 3)
		{
			return null;
		}

		var lines = new List<LampPictureLine>();
		FmlImage? picture = null;
		for (var i = 0; i < count; i++)
		{
			// A blended lamp reuses the last picture where it has no own one.
			var own = r.Image(LampPictureIds[i]);
			// A blended lamp carries the last picture forward. For example, lamps 1 and 2 both use
			// picture 1 where picture 2 is missing.
			picture = blended ? own ?? picture : own;
			if (list[i] < 0 || LampOf(r, board, list[i]) is not { } lamp || picture is null)
			{
				continue;
			}

			var name = FormattableString.Invariant($"{stem}-lamp{i + 1}");
			var image = art.AddFrame(picture, name + "-on.png", Box(r), 0, FmlArtwork.Key.Green, transparent, blended ? null : r.Image(LampMaskIds[i]));
			if (image is not null)
			{
				lines.Add(new LampPictureLine
				{
					Lamp = lamp,
					OnImage = image == on ? null : image,
					Mask = blended ? art.AddMask(r.Image(LampMaskIds[i]), name + "-mask.png") : null,
				});
			}
		}

		if (lines.Count == 0)
		{
			return null;
		}

		if (!blended)
		{
			// Unblended lines are returned last lamp first.
			lines.Reverse();
		}

		return lines;
	}

	/// <summary>A lamp number as the board's lamp, or as its LED where the button says it drives LEDs.</summary>
	private static LampBinding? LampOf(FmlRecord r, IFmlBoardBinding board, int number)
		=> r.Type != 4 || r.SpecificInt(36) == 0 ? board.Lamp(number) : board.Led(number);

	private static bool Blended(FmlRecord r) => r.SpecificInt(23) != 0;

	/// <summary>The mask multiplied over an unblended lamp, where it has one.</summary>
	private static LampOverlay? MaskOverlay(FmlRecord r, FmlArtwork art, string stem)
		=> !Blended(r) && art.AddMask(r.Image(17), stem + "-mask.png") is { } mask
			? new LampOverlay { Image = mask, Mode = LampOverlayMode.Multiply }
			: null;

	private static LampShape Shape(long number) => number switch
	{
		4 => LampShape.Ellipse,
		5 => LampShape.Circle,
		6 => LampShape.Diamond,
		8 => LampShape.Hexagon,
		9 => LampShape.TriangleLeft,
		10 => LampShape.TriangleRight,
		11 => LampShape.TriangleUp,
		12 => LampShape.TriangleDown,
		_ => LampShape.Panel,
	};

	/// <summary>The further lamps a lens lights in their own colours, with their own captions; null where there are none.</summary>
	private static IReadOnlyList<LampLight>? ColourLamps(FmlRecord r, IFmlBoardBinding board, double lensSize)
	{
		// The count comes from field 28, defaulting to 1, capped at twelve. Lamp 0 is the lens's
		// own lamp, so the loop starts at 1.
		var count = (int)Math.Min(r.Int(28, 1), LampColourIds.Length);
		int[] captionIds = [38, 39, 40];
		int[] fontIds = [25, 26, 29];
		var list = r.LampList;
		var lights = new List<LampLight>();
		for (var i = 1; i < count && i < list.Count; i++)
		{
			if (list[i] < 0 || LampOf(r, board, list[i]) is not { } lamp)
			{
				continue;
			}

			// Only lamps 1 and 2 have caption fields, 39 and 40. Field 38 belongs to the lens
			// itself.
			var caption = i < captionIds.Length ? WideCaption(r, captionIds[i]) : null;
			var size = (caption is not null ? Pixels(SpecificFont(r, fontIds[i])) : null) ?? lensSize;
			lights.Add(new LampLight
			{
				Lamp = lamp,
				OnColour = r.SpecificColour(LampColourIds[i]) is { } colour ? Opaque(colour) : null,
				Caption = caption,
				FontSize = size == lensSize ? 0 : size,
			});
		}

		return lights.Count > 0 ? lights : null;
	}

	private static FmlFont? SpecificFont(FmlRecord r, int id)
		=> r.Specific.TryGetValue(id, out var value) ? value as FmlFont : null;

	private static string? WideCaption(FmlRecord r, int id)
		=> r.Specific.TryGetValue(id, out var value) && value is string { Length: > 0 } text
			? text.Replace("\r\n", "\n", StringComparison.Ordinal)
			: null;

	/// <summary>
	/// A reel with its band cut into symbols where the board can draw it (stop numbers
	/// otherwise), its row lamps, and the shading under a lit row.
	/// </summary>
	private static ReelElement? Reel(FmlRecord r, IFmlBoardBinding board, FmlArtwork art, Dictionary<int, string> theme, FmlImportReport report)
	{
		var reel = (int)r.Int(5);
		var stops = (int)r.SpecificInt(4, 16);
		var pitch = ReelStripTheme.Pitch(stops, board.ReelTurn(r));

		// A second reel with the same number keeps its own symbols and picture names.
		var shared = board.ReelStopKey(reel, 0) is { } firstKey && theme.ContainsKey(firstKey);
		var name = shared
			? FormattableString.Invariant($"reel{reel + 1}-at{r.Offset:X}")
			: FormattableString.Invariant($"reel{reel + 1}");

		var slices = art.Slices(r.Image(14), stops, s => FormattableString.Invariant($"{name}-stop{s:D2}.png"));
		// The band is drawable only where it cut into slices, the pitch is positive and the board
		// has a key for every stop. Otherwise the reel shows stop numbers.
		var drawable = slices is not null && pitch > 0 && Enumerable.Range(0, stops).All(s => board.ReelStopKey(reel, s) is not null);
		var symbols = drawable && shared ? new Dictionary<int, string>() : null;
		string? band = null;
		if (drawable)
		{
			for (var s = 0; s < stops; s++)
			{
				(symbols ?? theme)[board.ReelStopKey(reel, s)!.Value] = slices![s];
			}

			band = art.Add(r.Image(14), name + "-band.png", FmlArtwork.Key.None, null, opaque: true);
		}
		else
		{
			report.Note(FormattableString.Invariant($"reel {reel + 1}: {stops} stops, band {(slices is null ? "unreadable" : "not drawable on this board")}; it shows stop numbers"));
		}

		var list = r.LampList;
		LampBinding? lamp(int i) => i < list.Count && list[i] >= 0 ? board.Lamp(list[i]) : null;
		var rows = Enumerable.Range(1, 3).Select(lamp).ToArray();

		// The second and third lamp layers, on the board's LEDs where the file says so.
		var ledLayers = r.SpecificInt(26) != 0;
		LampBinding? layered(int i) => ledLayers ? (i < list.Count && list[i] >= 0 ? board.Led(list[i]) : null) : lamp(i);
		// The second layer uses lamp positions 6 to 8 and the third 11 to 13, matching the row
		// lamps at 1 to 3.
		var layer2 = Enumerable.Range(6, 3).Select(layered).ToArray();
		var layer3 = Enumerable.Range(11, 3).Select(layered).ToArray();
		var hasLayers = layer2.Any(l => l is not null) || layer3.Any(l => l is not null);
		if (ledLayers && Enumerable.Range(5, 10).Any(i => i < list.Count && list[i] >= 0 && board.Led(list[i]) is null))
		{
			report.Note(FormattableString.Invariant($"reel {reel + 1}: its second and third lamp layers are on LED numbers this board does not have, which are not shown"));
		}

		var anyRows = rows.Any(l => l is not null) | hasLayers;
		var shading = anyRows ? art.Shading(r.Image(15), FormattableString.Invariant($"reel{reel + 1}-lampmask.png")) : null;

		var backwards = r.Int(64) != 0 || r.SpecificInt(19) != 0;
		var offset = board.ReelOffset(r, backwards);
		// The window height is in pixels, at 52 per symbol: 156 gives 3 symbols. With no field, 3
		// symbols are shown.
		var inView = r.Specific.ContainsKey(17) ? r.SpecificInt(17) / ReelHeightPerSymbol : 3;

		var element = new ReelElement
		{
			Name = FormattableString.Invariant($"Reel {reel + 1}"),
			ReelIndex = reel,
			SymbolsInView = Math.Round(Math.Max(1, inView), 2),
			SymbolOffset = pitch > 0 ? Math.Round(-offset / pitch, 4) : 0,
			Reversed = backwards != board.ReelPositionsRunBackwards,
			SymbolFit = ReelSymbolFit.Stretch,
			ShowPositionLabels = !drawable,
			ShowPayline = r.SpecificInt(11, 1) != 0,
			RowLamps = anyRows && !hasLayers ? rows : null,
			SymbolTheme = symbols,
			BandImage = band,
			Artwork = band is null ? ReelArtwork.None : ReelArtwork.Band,
			LitRowShading = shading?.Item1,
			UnlitDim = shading?.Item2,
			OpaqueBand = r.SpecificInt(22) != 0,
			WindowColour = r.Int(3) > 0 ? "#FF000000" : null,
		};

		// With layers, the plain row lamps are left unset and replaced by the blended rows.
		return hasLayers
			? element.WithRowLamps(LayeredRows(rows, layer2, art.MaskTint(r.Image(25)), layer3, art.MaskTint(r.Image(40))))
			: element;
	}

	/// <summary>
	/// The reel's row lamps across its three layers: each row lit by its first lamp, blended
	/// with the others in their tints.
	/// </summary>
	private static IReadOnlyList<ReelRowLamp> LayeredRows(LampBinding?[] layer1, LampBinding?[] layer2, string? tint2, LampBinding?[] layer3, string? tint3)
	{
		var band = new List<ReelRowLamp>();
		for (var row = 0; row < 3; row++)
		{
			var lights = new List<(LampBinding Lamp, string? Tint)>();
			if (layer1[row] is { } a)
			{
				lights.Add((a, null));
			}

			if (layer2[row] is { } b)
			{
				lights.Add((b, tint2));
			}

			if (layer3[row] is { } c)
			{
				lights.Add((c, tint3));
			}

			if (lights.Count > 0)
			{
				band.Add(new()
				{
					Position = row - 1,
					Lamp = lights[0].Lamp,
					LitColour = lights[0].Tint,
					Blend = lights.Count <= 1 ? null : [.. lights.Skip(1).Select(l => new LampBlend { Lamp = l.Lamp, LitColour = l.Tint })],
				});
			}
		}

		return band;
	}

	/// <summary>The legend drawn on a button's face: the first line as its caption, the rest as its sub-caption.</summary>
	private static ButtonElement Legend(ButtonElement button, string? caption, FmlFont? font)
	{
		// "COLLECT\nWIN" gives the caption COLLECT and the sub-caption WIN. An empty caption gives
		// neither. A missing font leaves the size at 0 and bold unset.
		var lines = (caption ?? string.Empty).Split('\n', StringSplitOptions.TrimEntries);
		return button with
		{
			Caption = lines.Length > 0 && lines[0].Length > 0 ? lines[0] : null,
			SubCaption = lines.Length > 1 ? string.Join(" ", lines.Skip(1)) : null,
			FontSize = Pixels(font) ?? 0,
			FontFamily = Family(font),
			TextColour = FontColour(font),
			FaceLegend = true,
			FontBold = font is null ? null : (font.Style & 1) != 0,
		};
	}

	private static string InputName(FmlRecord r, int? input)
		=> (r.Int(25) != 0 && !IsNote(r) ? "Coin, input " : "Input ") + input?.ToString(CultureInfo.InvariantCulture);

	/// <summary>
	/// A money control is never inverted.
	/// </summary>
	private static bool Inverted(FmlRecord r) => r.Int(60) != 0 && r.Int(25) == 0;

	private static (int W, int H) Box(FmlRecord r) => ((int)r.Int(4), (int)r.Int(3));

	/// <summary>Whether a funds button is a note acceptor's key rather than a coin acceptor's.</summary>
	private static bool IsNote(FmlRecord r) => FmlMoney.Kind(r) == 7;

	/// <summary>The note a funds button takes, in pence: from its legend, else from its index.</summary>
	private static int? NotePence(FmlRecord r, string? caption)
		=> !IsNote(r) ? null
		: CoinParser.Pence(caption) is { } pence ? pence
		: FmlMoney.Index(r) is { } index ? FmlMoney.NotePence(index)
		: null;

	/// <summary>Marks a funds button as a note acceptor's key, the denomination carried set or by pence.</summary>
	private static ButtonElement AsNote(ButtonElement button, int pence)
		=> Enum.IsDefined(typeof(NoteDenomination), pence)
			? button with { Note = (NoteDenomination)pence }
			: button with { NotePence = pence };

	/// <summary>The coin a funds button takes, in pence, read from its legend; none for a note.</summary>
	private static int? Coin(FmlRecord r, string? caption)
		=> IsNote(r) ? null
		: r.Int(41) is var probe && probe != 0 ? CoinParser.Pence(caption)
		: FmlMoney.Index(r) is { } index ? CoinParser.Pence(caption) : null;

	private static string? Family(FmlFont? font) => FontAliases.Resolve(font?.Family);

	/// <summary>The point size the machine drew the text at, as the renderer's pixel size.</summary>
	private static double? Pixels(FmlFont? font)
		=> font is not null && font.Points > 0 ? Math.Round(font.Points * 96.0 / 72.0, 1) : null;

	/// <summary>
	/// Only the low 24 bits are used, the colour without its top byte.
	/// </summary>
	private static string? FontColour(FmlFont? font) => font is null ? null : FmlColour.FromTColor(font.Colour & 0xFFFFFF);

	/// <summary>
	/// The alpha is forced to full: 0x00112233 becomes 0xFF112233.
	/// </summary>
	private static string Opaque(uint argb) => FmlColour.FromColour32(argb | 0xFF000000);

	/// <summary>
	/// The vector segments of an alphanumeric display: character set, segment count, cell
	/// pitch and position, and the segments' drawn sizes, from the file's own fields.
	/// </summary>
	private static AlphaSegmentStyle VectorAlphaSegments(FmlRecord r)
	{
		// The drawn sizes are stored as the bits of a float.
		float Float(int id, float fallback)
			=> r.Specific.ContainsKey(id) ? BitConverter.Int32BitsToSingle((int)r.SpecificInt(id)) : fallback;

		// At least 1, so the default cell pitch never divides by zero. Width 320 over 16 cells
		// gives 20.
		var cellRecord = (int)Math.Max(1, r.SpecificInt(4, 16));
		return new()
		{
			Charset = (int)r.SpecificInt(12, 1),
			SixteenSegment = r.SpecificInt(15, 1) != 0,
			CellPitch = r.SpecificInt(13, r.Int(4) / cellRecord),
			FirstCellX = r.SpecificInt(14),
			Thickness = Float(6, 2),
			Gap = Float(7, 0),
			HorizontalMargin = Float(8, 5),
			VerticalMargin = Float(9, 4),
			SlantDegrees = Float(10, 5),
			CentrePercent = Float(11, 48),
			UnlitColour = Opaque(r.SpecificColour(2) ?? 0xFF002300),
		};
	}

	/// <summary>The caption, unless the machine labels the switch with its own input number.</summary>
	private static string? Label(string? caption, int? input)
	{
		var text = Line(caption);
		// A caption that is just the input number, such as "12" on input 12, gives null so the
		// control is named from its input.
		return text is null || input is not null && text == input.Value.ToString(CultureInfo.InvariantCulture) ? null : text;
	}

	private static string? Line(string? caption)
		=> string.IsNullOrWhiteSpace(caption) ? null : caption.Replace('\n', ' ').Trim();

	/// <summary>
	/// Ids count from e001 and depend on the list length. They must be taken before the element is
	/// added, and the list must only grow.
	/// </summary>
	private static string Id(List<LayoutElement> elements) => FormattableString.Invariant($"e{elements.Count + 1:D3}");

	private static void Count(FmlImportReport report, LayoutElement element)
	{
		var name = element.GetType().Name;
		report.Imported[name] = report.Imported.GetValueOrDefault(name) + 1;
	}

	/// <summary>The picture each of a lamp's lamps lights, by lamp position.</summary>
	private static readonly int[] LampPictureIds = [1, 2, 15, 16, 54, 55, 56, 57, 70, 71, 72, 73];

	/// <summary>The mask of each of a lamp's pictures, by lamp position.</summary>
	private static readonly int[] LampMaskIds = [17, 18, 19, 20, 58, 59, 60, 61, 74, 75, 76, 77];

	/// <summary>The colour each of a lens's lamps lights in, by lamp position.</summary>
	private static readonly int[] LampColourIds = [4, 5, 21, 22, 50, 51, 52, 53, 66, 67, 68, 69];
}
