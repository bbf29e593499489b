using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Layout;

/// <summary>
/// Builds a working layout out of nothing: no template to pick, and no template file to
/// adopt. From the rom profile, the roms and the reel artwork theme, a fresh project gets a
/// complete, playable layout: reels, nudge lamps, deck buttons, coin buttons and meters.
/// Everything the user does afterwards is an ordinary edit to that same file.
///
/// Deliberately Layout-side, not Core-side: this is presentation. The same
/// <see cref="LayoutManifest"/> an author saves from the editor (so the same element
/// vocabulary).
/// </summary>
public static class CabinetLayoutBuilder
{
	/// Lamp colours for the deck buttons: a lit colour and a dim wash for when the lamp is
	/// off. Hex strings match the editor's palette.
	private const string RedLit = "#FFFF4040";
	private const string RedDim = "#553A0F0F";
	/// <summary>
	/// Both helpers step by 108 (ReelW or BtnW plus ReelGap), so column i starts at 12 + i * 108
	/// for reels and buttons alike, and reel i sits directly above button i before any flat-top
	/// shift.
	/// </summary>
	private static double ReelX(int i) => ReelGap + i * (ReelW + ReelGap);
	private static double BtnX(int i) => ReelGap + i * (BtnW + ReelGap);
	private const string OrangeLit = "#FFFFA22A";
	private const string OrangeDim = "#553A1F0A";
	private const string GreenLit = "#FF40D86F";
	private const string GreenDim = "#550E2D17";

	/// Keys: spin/start, the three holds, cancel/collect, auto, and one key per coin
	/// denomination. <c>Virtual-Key</c> codes, as <see cref="KeyChord"/> takes them.
	private const int VkSpace = 0x20, VkA = 0x41, VkBacktick = 0xDF, VkC = 0x43;
	private const int Vk0 = 0x30, Vk1 = 0x31, Vk2 = 0x32, Vk3 = 0x33, Vk7 = 0x37, Vk8 = 0x38, Vk9 = 0x39;

	/// <summary>A reel window's stock size, in layout pixels.</summary>
	private const double ReelW = 96, ReelH = 264, ReelGap = 12, ReelTop = 200;
	/// <summary>A classic deck button: 96x56, same as its reels' width, so a deck strip
	/// reads as one console.</summary>
	private const double BtnW = 96, BtnH = 56;
	/// <summary>A coin button's size.</summary>
	private const double CoinW = 50, CoinH = 34;
	private const double NudgeLampH = 40;
	/// <summary>
	/// The classic deck places reels from this top. FitReels instead centres reels on the
	/// ReelTop/ReelH window, so the two can give different Y values.
	/// </summary>
	private const double ClassicReelTop = 196;

	// Coin buttons sit in two columns, low denominations first; an odd last coin is centred.
	private const double ClassicCoinLeftX = 528, ClassicCoinRightX = 584, ClassicCoinCentreX = 556;
	/// <summary>
	/// Coin rows fall at Y 46, 84, 122 and so on, one row per pair of coins.
	/// </summary>
	private const double ClassicCoinRow0Y = 46, ClassicCoinRowPitch = 38;
	private const string AmberLit = "#FFFFD24A", AmberDim = "#553A2A0F";

	/// <summary>Builds the starter layout bundle for a rom profile: the manifest, the reel
	/// artwork and the rom files.</summary>
	public static LayoutBundle BuildStarter(RomProfile profile, byte[] gameRom, string gameRomFileName,
		byte[] soundRom, string soundRomFileName, string id, string name,
		IReadOnlyDictionary<string, byte[]> reelAssets, IReadOnlyDictionary<int, string> reelTheme,
		byte[]? gamePageBRom = null, string? gamePageBRomFileName = null)
	{
		ArgumentNullException.ThrowIfNull(profile);
		ArgumentNullException.ThrowIfNull(gameRom);
		ArgumentNullException.ThrowIfNull(reelAssets);
		ArgumentNullException.ThrowIfNull(reelTheme);

		// Only a flat-top cabinet gets options, and they carry no lamp bindings. Its nudge lamps
		// therefore come from FlatTopNudgeLamps.Default and its meter legends stay plain text.
		bool flatTop = profile.Cabinet == Cabinet.FlatTop;
		double aspect = SymbolAspect(reelTheme, reelAssets);
		(CoinDenomination, int)[] coins =
		[
			(CoinDenomination.OnePenny, Vk7),
			(CoinDenomination.TwoPence, Vk8),
			(CoinDenomination.FivePence, Vk9),
			(CoinDenomination.TenPence, Vk0),
		];
		var (elements, width, height) = BuildClassicElements(coins, aspect, profile.ReelRenderSymbolOffset,
			flatTop ? new ClassicLayoutOptions { FlatTop = true } : null);

		var game = new RomBinding(RomRole.Game, AssetHash.Sha256Hex(gameRom));
		// A sound binding is always listed; its hash is null when no sound rom is given.
		var sound = new RomBinding(RomRole.Sound, soundRom == null ? null : AssetHash.Sha256Hex(soundRom));
		RomBinding[] roms = gamePageBRom == null
			? [game, sound]
			: [game, sound, new RomBinding(RomRole.GamePageB, AssetHash.Sha256Hex(gamePageBRom))];

		var manifest = new LayoutManifest
		{
			SchemaVersion = 1,
			Id = id,
			Name = name,
			Cabinet = profile.Cabinet,
			CanvasWidth = width,
			CanvasHeight = height,
			BackgroundColour = "#FF15110B",
			Roms = roms,
			ReelTheme = reelTheme,
			Elements = elements,
			ImageButtonFit = ImageButtonFit.Exact,
		};

		// File names compare case-insensitively. A sound or page-B name that matches an earlier
		// name overwrites that file.
		var romFiles = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [gameRomFileName] = gameRom };
		// A rom given without a file name is still bound by hash in the manifest but is not added
		// to the bundle's files.
		if (soundRom != null && soundRomFileName != null)
			romFiles[soundRomFileName] = soundRom;
		if (gamePageBRom != null && gamePageBRomFileName != null)
			romFiles[gamePageBRomFileName] = gamePageBRom;

		// Copying into a case-insensitive dictionary throws if two asset names differ only by
		// case.
		var assets = new Dictionary<string, byte[]>(reelAssets, StringComparer.OrdinalIgnoreCase);
		return new LayoutBundle(manifest, assets, romFiles, null);
	}

	/// <summary>The classic deck: win plan, bank and credit meters, coin buttons, three reels,
	/// nudge lamps and the deck buttons. Returns the elements and the canvas size.</summary>
	public static (IReadOnlyList<LayoutElement> Elements, double Width, double Height) BuildClassicElements(
		IReadOnlyList<(CoinDenomination Coin, int Vk)> coinsLowToHigh, double symbolAspect, double symbolOffset,
		ClassicLayoutOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(coinsLowToHigh);

		bool flatTop = options?.FlatTop ?? false;
		// On a flat-top, reels move right by one 108-pixel column. The first column is left to
		// CANCEL, and reels 1 to 3 sit over the three HOLD buttons.
		double shift = flatTop ? ReelW + ReelGap : 0;
		// A zero, negative or NaN aspect falls back to square symbols, so the division below stays
		// finite.
		double aspect = symbolAspect > 0 ? symbolAspect : 1;
		// Three symbols tall at the reel's width: aspect 1 gives 288, and aspect 1.5 gives 192.
		double reelH = Math.Round(3 * ReelW / aspect, 1);
		// With aspect 1, nudge lamps sit at 196 + 288 + 22 = 506 and buttons at 506 + 40 + 22 =
		// 568.
		double nudgeY = Math.Round(ClassicReelTop + reelH + 22, 1);
		double buttonY = Math.Round(nudgeY + NudgeLampH + 22, 1);
		double bankTop = ClassicReelTop;
		double bankH = 84;

		var elements = new List<LayoutElement>
		{
			new StatsPanelElement
			{
				// Win-row lamp bindings apply only on a flat-top; the classic win plan always gets
				// null.
				Id = ElementId.New(), Name = "Win plan", X = ReelGap, Y = 24, Width = 240, Height = 88,
				Kind = StatsPanelKind.WinPlan,
				WinRowLamps = flatTop ? options?.WinRowLamps : null,
				WinRowValueLamps = flatTop ? options?.WinRowValueLamps : null,
			},
			ClassicLegend(flatTop, options?.CollectLamp, "COLLECT", 452, bankTop - 20, 158, 18),
			new StatsPanelElement
			{
				Id = ElementId.New(), Name = "Win bank", X = 452, Y = bankTop, Width = 158, Height = bankH,
				Kind = StatsPanelKind.WinBank, ShowCaption = false,
			},
			ClassicLegend(flatTop, options?.BankLamp, "BANK", 452, bankTop + bankH + 2, 158, 18),
			new StatsPanelElement
			{
				Id = ElementId.New(), Name = "Credit meter", X = 474, Y = bankTop + bankH + 24, Width = 115, Height = 88,
				Kind = StatsPanelKind.CreditMeter,
			},
			new TextLabelElement
			{
				Id = ElementId.New(), Name = "Insert coin", X = ClassicCoinLeftX, Y = 24, Width = 106, Height = 16,
				Text = "INSERT COIN", FontSize = 13, Bold = true, Colour = "#F0B429", Align = TextAlign.Center,
			},
		};

		int count = coinsLowToHigh.Count;
		for (int i = 0; i < count; i++)
		{
			// Even indexes go in the left column and odd ones in the right, two per row.
			int row = i / 2, column = i % 2;
			// With an odd count, the last coin is centred at X 556. For three coins, the third
			// lands at (556, 84).
			double x = i == count - 1 && count % 2 == 1 ? ClassicCoinCentreX
				: column == 0 ? ClassicCoinLeftX : ClassicCoinRightX;
			double y = ClassicCoinRow0Y + row * ClassicCoinRowPitch;
			var (coin, vk) = coinsLowToHigh[i];
			elements.Add(new ButtonElement
			{
				Id = ElementId.New(), Name = $"Coin {coin}", X = x, Y = y, Width = CoinW, Height = CoinH,
				Coin = coin, Key = new KeyChord(vk, 0),
			});
		}

		// Integer division gives the last row index, so four coins put the price at 46 + 38 + 34 +
		// 8 = 126. With no coins, (−1) / 2 truncates to 0, giving 88.
		double priceY = ClassicCoinRow0Y + (count - 1) / 2 * ClassicCoinRowPitch + CoinH + 8;
		elements.Add(new PriceOfPlayElement
		{
			Id = ElementId.New(), Name = "Price of play", X = 506, Y = priceY, Width = 150, Height = 16,
			Format = "{0} play {1}%", FontSize = 12, Colour = "#A89A78", Align = TextAlign.Center,
		});

		for (int reel = 0; reel < 3; reel++)
		{
			elements.Add(new ReelElement
			{
				Id = ElementId.New(), Name = $"Reel {reel + 1}", X = ReelX(reel) + shift, Y = ClassicReelTop,
				Width = ReelW, Height = reelH, ReelIndex = reel, SymbolsInView = 3, SymbolOffset = symbolOffset,
			});
		}

		if (flatTop)
		{
			// A lamp left null is skipped, and the lamps after it close up the gap.
			var lamps = options?.NudgeLamps ?? FlatTopNudgeLamps.Default;
			double x = ReelGap + shift;
			if (lamps.NudgeNow is { } nudgeNow)
			{
				elements.Add(ClassicNudgeLamp(nudgeNow, "NUDGE NOW", x, 68, nudgeY));
				x += 80;
			}
			if (lamps.One is { } one)
			{
				elements.Add(ClassicNudgeLamp(one, "1", x, 40, nudgeY));
				x += 52;
			}
			if (lamps.Two is { } two)
			{
				elements.Add(ClassicNudgeLamp(two, "2", x, 40, nudgeY));
				x += 52;
			}
			if (lamps.Three is { } three)
			{
				elements.Add(ClassicNudgeLamp(three, "3", x, 40, nudgeY));
				x += 52;
			}
			if (lamps.TakeNudges is { } takeNudges)
				elements.Add(ClassicNudgeLamp(takeNudges, "TAKE NUDGES", x, 76, nudgeY));
		}
		else
		{
			// These X values match the flat-top spacing with no shift: 12, then +80, then +52 per
			// lamp.
			elements.Add(ClassicNudgeLamp(new LampBinding(20, 4), "NUDGE NOW", 12, 68, nudgeY));
			elements.Add(ClassicNudgeLamp(new LampBinding(21, 5), "1", 92, 40, nudgeY));
			elements.Add(ClassicNudgeLamp(new LampBinding(22, 6), "2", 144, 40, nudgeY));
			elements.Add(ClassicNudgeLamp(new LampBinding(17, 1), "3", 196, 40, nudgeY));
			elements.Add(ClassicNudgeLamp(new LampBinding(19, 3), "TAKE NUDGES", 248, 76, nudgeY));
		}

		int lastColumn;
		if (flatTop)
		{
			// A flat-top has separate CANCEL and COLLECT buttons, giving seven columns. The
			// classic deck merges them into one CashOut button on the backtick key.
			elements.Add(ClassicButton(0, CabinetButton.Cancel, "CANCEL", null, 22, 7, OrangeLit, OrangeDim, VkBacktick, buttonY));
			elements.Add(ClassicButton(1, CabinetButton.Hold1, "HOLD", "NUDGE", 20, 7, RedLit, RedDim, Vk1, buttonY));
			elements.Add(ClassicButton(2, CabinetButton.Hold2, "HOLD", "NUDGE", 20, 6, RedLit, RedDim, Vk2, buttonY));
			elements.Add(ClassicButton(3, CabinetButton.Hold3, "HOLD", "NUDGE", 20, 5, RedLit, RedDim, Vk3, buttonY));
			elements.Add(ClassicButton(4, CabinetButton.CashOut, "COLLECT", null, 23, 6, OrangeLit, OrangeDim, VkC, buttonY));
			elements.Add(ClassicButton(5, CabinetButton.AutoStart, "AUTO", "START", 17, 6, GreenLit, GreenDim, VkA, buttonY));
			elements.Add(ClassicButton(6, CabinetButton.Start, "START", null, 17, 7, RedLit, RedDim, VkSpace, buttonY));
			lastColumn = 6;
		}
		else
		{
			elements.Add(ClassicButton(0, CabinetButton.Hold1, "HOLD", "NUDGE", 20, 7, RedLit, RedDim, Vk1, buttonY));
			elements.Add(ClassicButton(1, CabinetButton.Hold2, "HOLD", "NUDGE", 20, 6, RedLit, RedDim, Vk2, buttonY));
			elements.Add(ClassicButton(2, CabinetButton.Hold3, "HOLD", "NUDGE", 20, 5, RedLit, RedDim, Vk3, buttonY));
			elements.Add(ClassicButton(3, CabinetButton.CashOut, "CANCEL", "COLLECT", 22, 7, OrangeLit, OrangeDim, VkBacktick, buttonY));
			elements.Add(ClassicButton(4, CabinetButton.AutoStart, "AUTO", "START", 17, 6, GreenLit, GreenDim, VkA, buttonY));
			elements.Add(ClassicButton(5, CabinetButton.Start, "START", null, 17, 7, RedLit, RedDim, VkSpace, buttonY));
			lastColumn = 5;
		}

		// The canvas ends one gap past the last button: 552 + 96 + 12 = 660 classic, and 768 on a
		// flat-top. The coin columns, which end at 634, fit inside either.
		double width = BtnX(lastColumn) + BtnW + ReelGap;
		// Height follows the reel height, so aspect 1 gives 568 + 56 + 24 = 648.
		double height = buttonY + BtnH + 24;
		return (elements, width, height);
	}

	/// <summary>A meter legend: a lamp on a flat-top cabinet that binds one, else plain text.</summary>
	private static LayoutElement ClassicLegend(bool flatTop, LampBinding? lamp, string caption,
		double x, double y, double w, double h)
	{
		// A classic cabinet always gets a text legend, even when a lamp is passed.
		if (!flatTop || lamp is null)
		{
			return new TextLabelElement
			{
				Id = ElementId.New(), Name = caption, X = x, Y = y, Width = w, Height = h,
				Text = caption, FontSize = 13, Bold = true, Colour = "#F0B429", Align = TextAlign.Center,
			};
		}
		return new LampElement
		{
			Id = ElementId.New(), Name = caption, X = x, Y = y, Width = w, Height = h,
			Lamp = lamp, Caption = caption, OnColour = AmberLit, OffColour = AmberDim,
		};
	}

	private static LampElement ClassicNudgeLamp(LampBinding lamp, string caption, double x, double w, double y) =>
		new()
		{
			Id = ElementId.New(), Name = caption, X = x, Y = y, Width = w, Height = NudgeLampH,
			Lamp = lamp, Caption = caption, OnColour = AmberLit, OffColour = AmberDim,
		};

	private static ButtonElement ClassicButton(int col, CabinetButton button, string caption, string? sub,
		int port, int bit, string lit, string dim, int vk, double y) =>
		new()
		{
			Id = ElementId.New(), Name = button.ToString(), X = BtnX(col), Y = y, Width = BtnW, Height = BtnH,
			Button = button, Caption = caption, SubCaption = sub, Lamp = new LampBinding(port, bit),
			LitColour = lit, DimColour = dim, Key = new KeyChord(vk, 0),
		};

	/// <summary>Resizes every reel to show <paramref name="symbolsInView"/> symbols of the given
	/// aspect, centred on the stock reel window.</summary>
	internal static IReadOnlyList<LayoutElement> FitReels(IReadOnlyList<LayoutElement> els, double aspect,
		int symbolsInView, double symbolOffset)
	{
		// Height is symbolsInView symbols at the stock reel width: three symbols at aspect 1 give
		// 288.
		double newH = Math.Round(symbolsInView * ReelW / aspect, 1);
		// The new height is centred on the 264-high window at 200, so 288 gives Y = 200 − 12 =
		// 188. A taller reel moves up, a shorter one moves down.
		double newY = Math.Round(ReelTop + (ReelH - newH) / 2, 1);
		return els.Select(e => e is ReelElement reel
			? reel with { SymbolsInView = symbolsInView, SymbolOffset = symbolOffset, Height = newH, Y = newY }
			: e).ToList();
	}

	/// <summary>Width over height of the first BMP symbol in the theme, by symbol index;
	/// 1 when none can be read.</summary>
	internal static double SymbolAspect(IReadOnlyDictionary<int, string> theme, IReadOnlyDictionary<string, byte[]> assets)
	{
		// Ordering by symbol index makes the pick independent of dictionary order.
		foreach (var file in theme.OrderBy(kv => kv.Key).Select(kv => kv.Value))
		{
			// A BMP needs at least 26 bytes to hold the width at offset 18 and the height at
			// offset 22. Missing or non-BMP files are passed over.
			if (assets.TryGetValue(file, out var bytes) && bytes.Length >= 26 && bytes[0] == (byte)'B' && bytes[1] == (byte)'M')
			{
				int w = BitConverter.ToInt32(bytes, 18);
				int h = BitConverter.ToInt32(bytes, 22);
				// A top-down BMP stores a negative height, hence the absolute value. Zero
				// dimensions are skipped to avoid dividing by zero.
				if (w != 0 && h != 0)
					return Math.Abs((double)w / h);
			}
		}
		return 1;
	}
}
