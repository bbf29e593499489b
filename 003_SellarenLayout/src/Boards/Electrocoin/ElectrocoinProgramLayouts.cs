using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Sellaren.Core;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Harness.Profiler;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Core.Profiler;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Electrocoin
{
    /// <summary>
    /// The Electrocoin board's layouts: starters built from its game sets and ROMs, and copies of a
    /// layout bound to another ROM.
    /// </summary>
    public sealed class ElectrocoinProgramLayouts : IProgramLayouts
    {
        /// <summary>The machines' own ROM extensions.</summary>
        private static readonly string[] Extensions = [".rom", ".bin"];

        /// <summary>The game sets' launcher SYSTEM names this board's layouts are claimed by.</summary>
        private static readonly string[] GamSystems = ["ELECTROCOIN"];

        /// <summary>Guards the cached installed machines' references.</summary>
        private readonly object _gate = new();

        /// <summary>The installed machines' references, with the key they were read under by <see cref="Fleet"/>.</summary>
        private (string Key, ElectrocoinProfileReferences Fleet)? _fleet;

        /// <inheritdoc />
        public string BoardKey => "electrocoin";

        /// <inheritdoc />
        public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
            [("Game ROM (*.rom;*.bin)", "*.rom;*.bin")];

        /// <inheritdoc />
        public IReadOnlyList<(string Description, string Pattern)> StarterFilters { get; } =
            [("Electrocoin game set (*.gam)", "*.gam")];

        /// <inheritdoc />
        public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
            [("Game ROM (*.rom;*.bin)", "*.rom;*.bin")];

        /// <inheritdoc />
        public bool ClaimsImage(ReadOnlySpan<byte> image, string fileName) => LooksLikeElectrocoin(image);

        /// <summary>Whether an image is a game ROM minted for the board: 16K or 32K and of set bytes.</summary>
        /// <remarks>
        /// An image qualifies through the identity block its header carries or, for a 32K image, a
        /// leading jump opcode; a blank PROM or an image of another size never does.
        /// </remarks>
        public static bool LooksLikeElectrocoin(ReadOnlySpan<byte> image)
        {
            if (image.Length is not (16 * 1024 or 32 * 1024)) return false;

            // All set: a blank PROM is not a programme.
            if (!image.ContainsAnyExcept((byte)0x00) || !image.ContainsAnyExcept((byte)0xFF)) return false;

            // The header is parsed from a copy of the span. Its identity block is needed by both
            // size branches below.
            bool hasElcId = RomHeader.Parse(image.ToArray()).ElcId != null;

            // A 32K image that opens with a jump is taken as code as well.
            if (image.Length is not 16 * 1024)
            {
                byte first = image[0x0000];

                // A 16K image never qualifies by its first byte, only by its header.
                return first is 0xC3 or 0xF3 || hasElcId;
            }

            return hasElcId;
        }

        /// <summary>The starter for a bare ROM at <paramref name="programPath"/>: its own profile, if it has one, or the user's say-so.</summary>
        private (LayoutBundle Bundle, string Note) BareStarter(string programPath, ProgramLayoutContext context)
        {
            string name = Path.GetFileName(programPath);

            if (!Extensions.Contains(Path.GetExtension(programPath), StringComparer.OrdinalIgnoreCase))
            {
                throw new ProgramLayoutException(
                    $"'{name}' is not a game ROM (.rom or .bin) or an Electrocoin game set (.gam).");
            }

            byte[] rom;

            try
            {
                rom = File.ReadAllBytes(programPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new ProgramLayoutException($"The ROM could not be read: {ex.Message}", ex);
            }

            // A machine already installed keeps its own profile; the user is asked only for a
            // machine nothing here has a profile for.
            var installed = Fleet(context).ExactlyFor(ElectrocoinProfileReferences.Sha(rom));

            (RomProfile Profile, string ProfileJson)? known = installed is null
                ? null
                : (installed.Profile, installed.ProfileJson);

            if (known is null)
            {
                if (context.ResolveProfile is null)
                {
                    throw new ProgramLayoutException(
                        "No installed profile is for that ROM and this front end cannot profile one, so no starter can be built from it.");
                }

                // The starter is built synchronously, so this blocks until the resolver answers,
                // which may take the user's choice.
                known = context.ResolveProfile(name, rom).GetAwaiter().GetResult();
            }

            // A null from the resolver means no profile was chosen for this ROM.
            if (known is null)
            {
                throw new ProgramLayoutException("No profile was chosen for that ROM, so no layout was built.");
            }

            var (profile, profileJson) = known.Value;

            var (sound, soundName) = SiblingSoundRom(programPath);
            string romSha = AssetHash.Sha256Hex(rom);

            // Reel art from an installed layout of the same machine, else placeholder art drawn
            // from the profile's symbols.
            var (donorArt, donorFaces) = ReelThemeDonor.FromFolder(context.LayoutsFolder, profile, romSha);

            // The donor result is kept apart so the note can tell donor art from blank reels.
            var (art, faces) = (donorArt, donorFaces);
            bool placeholder = false;

            // Placeholder art is drawn only when no donor faces were found and the profile has
            // both symbols and reel bands; otherwise the reels stay blank.
            if (faces.Count == 0 && profile.Symbols is not null && profile.ReelBands is not null)
            {
                (art, faces) = PlaceholderReelArt.Generate(profile.Symbols, profile.ReelBands);
                placeholder = true;
            }

            var bundle = CabinetLayoutBuilder.BuildStarter(
                profile, rom, name, sound, soundName, romSha[..32], profile.Name, art, faces, null, null);

            bundle.ProfileJson = profileJson;

            string note = placeholder
                ? "placeholder reel art; replace it in the editor"
                : donorFaces.Count > 0 ? "reel art from an installed layout" : "blank reels; add art in the editor";

            return (bundle, $"A starter layout was built for {profile.Name} from {name}, with {note}.");
        }

        /// <summary>The machine's sound ROM beside it: the first .bin whose name mentions snd or sound.</summary>
        private static (byte[]?, string?) SiblingSoundRom(string romPath)
        {
            // The full path is used so a bare file name still resolves to the current directory.
            string? dir = Path.GetDirectoryName(Path.GetFullPath(romPath));

            if (dir is null) return (null, null);

            try
            {
                // Files are taken in the order the file system lists them, and the first .bin
                // whose name contains snd or sound, in any case, wins.
                foreach (string file in Directory.EnumerateFiles(dir, "*.bin"))
                {
                    string name = Path.GetFileName(file);

                    if (name.Contains("snd", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("sound", StringComparison.OrdinalIgnoreCase)) return (File.ReadAllBytes(file), name);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }

            // A folder that cannot be read is treated the same as one with no sound ROM.
            return (null, null);
        }

        /// <inheritdoc />
        public bool ClaimsProgram(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) || IsGameSet(path);

        /// <inheritdoc />
        public bool ClaimsGamSystem(string system) =>
            system is not null && GamSystems.Contains(system.Trim(), StringComparer.OrdinalIgnoreCase);

        /// <inheritdoc />
        public bool BuildsStarters => true;

        /// <summary>Only the game sets this board claims are offered a starter of their own.</summary>
        public bool BuildsStarterFrom(string path) => IsGameSet(path);

        /// <summary>A starter layout from a game set or, failing that, from a bare ROM.</summary>
        public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
            ArgumentNullException.ThrowIfNull(context);

            // A bare ROM is built from its installed profile, or the one the user picks.
            if (!IsGameSet(programPath)) return BareStarter(programPath, context);

            GamFile gam;

            try
            {
                // Only read failures are turned into a layout error; any other exception from Load
                // passes up unchanged.
                gam = GamFile.Load(programPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new ProgramLayoutException($"'{Path.GetFileName(programPath)}' could not be read: {ex.Message}", ex);
            }

            string folder = Path.GetDirectoryName(Path.GetFullPath(programPath))!;
            string? rom = gam.Rom?.Trim();

            // A missing or whitespace-only ROM entry ends the build here.
            if (rom is not { Length: > 0 })
                throw new ProgramLayoutException($"'{Path.GetFileName(programPath)}' names no game ROM.");

            // Where SetFolder finds nothing, the ROM is looked for beside the .gam itself.
            string romPath = SetFolder.Find(programPath, rom) ?? Path.Combine(folder, rom);
            byte[] romImage;

            try
            {
                romImage = File.ReadAllBytes(romPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new ProgramLayoutException($"The game ROM {rom} could not be read: {ex.Message}", ex);
            }

            // A set of text is relay logic: a .gam whose ROM names a file this reader has no reading for.
            if (IsText(romImage))
            {
                throw new ProgramProfileMissingException(
                    $"{rom} is a text file, not a game ROM: MFME's System {gam.System?.Trim()} sets of this kind are "
                    + "relay-logic machines described by a netlist, which the EM board runs.");
            }

            // A 64K image whose two halves are the same holds one 32K ROM twice.
            if (romImage.Length is 0x10000 && romImage.AsSpan(0x0000, 0x8000).SequenceEqual(romImage.AsSpan(0x8000))) romImage = romImage[..0x8000];

            // The hash is taken after the halving above, so a doubled 64K image looks up the same
            // installed layout and profile as its 32K ROM.
            string romSha = ElectrocoinProfileReferences.Sha(romImage);
            var fleet = Fleet(context);

            // A layout already installed for this ROM opens in place of a new starter: a machine
            // has one layout.
            string? shadow = fleet.BundleFor(romSha);

            // This returns early: the installed layout opens as it is, and none of the set's DIP
            // switches, sound ROM or layout is applied to it.
            if (shadow is not null)
            {
                var reused = LayoutBundleReader.ReadFile(shadow);

                return (reused, $"{rom} is the ROM of the installed layout {Path.GetFileName(shadow)}, which opens in its place.");
            }

            // The installed profile for the ROM's SHA-256, else one the profiler drafts unattended;
            // a ROM with neither is not built at all.
            var (profile, profileJson, profileNote) = ProfileFor(rom, romImage, romSha, fleet);

            // A coin setup known for this ROM is written into its profile.
            var coinCore = KnownMoney.Find(BoardKey, Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(romImage)), null);
            // This table is keyed by the uppercase SHA-1 hex of the image, not by the SHA-256 used
            // for profiles and layouts.
            if (coinCore is not null) profileJson = MoneyProfile.With(profileJson, coinCore);

            if (profile.RtsPagedRom)
            {
                throw new ProgramLayoutException(
                    $"{profile.Name} runs from two program pages, which a game set does not supply; use File > New from ROM.");
            }

            // A set that asks for protocol 1 on a machine of this security policy takes the data
            // pak with it.
            if (profile.Sec == SecPolicy.Protocol5 && !profile.HasDataPak && SaysProtocol1(gam))
            {
                // The JSON and the record are both changed, so the profile written to the bundle
                // agrees with the one built from.
                JsonObject json = JsonNode.Parse(profileJson)!.AsObject();
                json["hasDataPak"] = true;
                profileJson = json.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
                profile = profile with { HasDataPak = true };
            }

            // The sound ROM the set lists.
            var (sound, soundName) = SoundRom(gam, programPath);

            // The set's DIP switches, applied to the profile the reel art and the import go by.
            var dips = ElectrocoinGamDip.From(gam);
            // A set without DIP switches is mixed at 0x00. The mixed profile steers only the reel
            // art and the import; the starter itself is built from the unmixed profile.
            RomProfile mixed = profile.ForDipSwitches(dips ?? 0x00);

            // Reel art from an installed layout of the same machine, else placeholder art drawn
            // from the profile's symbols.
            var (art, faces) = ReelThemeDonor.FromFolder(context.LayoutsFolder, mixed, romSha);

            if (faces.Count == 0 && mixed.Symbols is not null && mixed.ReelBands is not null)
            {
                (art, faces) = PlaceholderReelArt.Generate(mixed.Symbols, mixed.ReelBands);
            }

            // Only the ROM's file name is stored, since the set's entry may carry a folder.
            var bundle = CabinetLayoutBuilder.BuildStarter(
                profile, romImage, Path.GetFileName(rom), sound, soundName, romSha[..32],
                profile.Name, art, faces, null, null);

            bundle.ProfileJson = profileJson;

            // The manifest records DIP switches only when the set gives them.
            if (dips is not null) bundle.Manifest = bundle.Manifest with { DipSwitches = dips };

            string note = $"for {profile.Name}, with a profile from {profileNote}";

            // The layout the set names is imported over the starter: its switches this board does
            // not take by name become lamps or pictures, and the coins it does not draw are added.
            string? layoutFile = LayoutFile(gam, programPath);

            // With no layout, the plain starter is the result.
            if (layoutFile is null) return (bundle, $"A starter layout was built {note}; the set names no layout beside it.");

            try
            {
                var binding = new ElectrocoinFmlBinding(mixed);
                var imported = new FmlImporter().Import(layoutFile, binding);
                // ConceptAutoStart must run before Inert: it clears Input on the key it turns into
                // Auto, so Inert no longer counts that key or swaps it for a lamp.
                var (conceptElements, inert) = Inert(ConceptAutoStart(binding, imported.Elements));

                var adopted = imported with { Elements = conceptElements };
                // Unplaced is given the converted elements, so its check for coins already drawn
                // sees the final set of buttons.
                var manifest = adopted.ApplyTo(bundle.Manifest, Unplaced(binding, conceptElements, imported.CanvasHeight));

                // A new bundle keeps the starter's ROMs but has no profile until the next line
                // sets it.
                var starter = new LayoutBundle(manifest, adopted.Assets, bundle.Roms);

                starter.ProfileJson = profileJson;

                string conceptNote = inert == 0
                    ? string.Empty
                    : $" {inert} of its switches are not ones this board takes by name, so they are drawn as lamps.";

                return (starter, $"The layout {Path.GetFileName(layoutFile)} was imported {note}.{conceptNote}");
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException
                                          or IOException or ArgumentException or FormatException)
            {
                return (bundle, $"A starter layout was built {note}; its layout {Path.GetFileName(layoutFile)} could not be imported ({ex.Message}).");
            }
        }

        /// <summary>Whether a set says it runs protocol 1.</summary>
        private static bool SaysProtocol1(GamFile gam) =>
            gam.Lines.Any(l => String.Equals(l.Key, "Protocol", StringComparison.OrdinalIgnoreCase) && l.Value.Trim() == "1");

        /// <summary>Whether a file is text rather than a ROM: its first bytes all printable.</summary>
        private static bool IsText(byte[] rom) => rom.Length > 0
            && rom.AsSpan(0, Math.Min(rom.Length, 512)).ToArray().All(b =>
                b is >= 0x20 and < 0x7F or 0x09 or 0x0A or 0x0D);

        /// <summary>The set's layout file, wherever the folder it lists keeps it; none when the set names no .fml that is there.</summary>
        private static string? LayoutFile(GamFile gam, string gamPath)
        {
            string? name = gam.Layout?.Trim();

            if (name is not { Length: > 0 }) return null;

            string? found = SetFolder.Find(gamPath, name);

            // A found file that is not an .fml counts as no layout.
            return found is not null && found.EndsWith(".fml", StringComparison.OrdinalIgnoreCase) ? found : null;
        }

        /// <summary>
        /// On a machine whose auto-start sits on port 7 bit 6, a layout key wired to the same input
        /// becomes the Auto button, unless the layout already draws one.
        /// </summary>
        private static IReadOnlyList<LayoutElement> ConceptAutoStart(
            ElectrocoinFmlBinding binding, IReadOnlyList<LayoutElement> imported)
        {
            // The number is formatted with the invariant culture so it compares equal to the Input
            // text the importer stores.
            string fleetAuto = FleetAutoStartInput.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // The layout is returned unchanged when the profile has no auto-start on that bit, or
            // when a named Auto button is already drawn.
            if (!binding.Profile.AutoStartOnPort7Bit6 ||
                imported.Any(e => e is ButtonElement { Input: null, Coin: null, Button: CabinetButton.Autoplay }))
            {
                return imported;
            }

            // Only a non-coin button whose Input string equals the Auto line's number is
            // converted. Input is cleared so the button is bound by name from then on.
            return imported.Select(e => e is ButtonElement { Coin: null } a && a.Input == fleetAuto
                ? a with { Button = CabinetButton.Autoplay, Input = null }
                : e).ToList();
        }

        /// <summary>The Auto button's input number, bit for bit the count an Input: key in an MFME layout takes the line by.</summary>
        private static int FleetAutoStartInput =>
            SwitchMatrix.LineFor(CabinetButton.Autoplay).Port * 8
            + BitOperations.TrailingZeroCount(SwitchMatrix.LineFor(CabinetButton.Autoplay).BitMask);

        /// <summary>
        /// The imported buttons wired to an input this board does not take by name, counted and
        /// replaced by their lamp or, failing that, a still of their picture.
        /// </summary>
        private static (List<LayoutElement> Elements, int Inert) Inert(IReadOnlyList<LayoutElement> imported)
        {
            var elements = new List<LayoutElement>(imported.Count);
            int count = 0;

            foreach (var element in imported)
            {
                // Coin buttons, and buttons whose Input is null because they were bound by name,
                // pass through untouched.
                if (element is not ButtonElement { Input: not null, Coin: null } button)
                {
                    elements.Add(element);

                    continue;
                }

                // Every such button is counted, including one dropped below for having neither a
                // lamp nor a picture.
                count++;

                // A lamp wins over a picture, and the off image wins over the on image.
                if (button.Lamp is { } lamp)
                {
                    elements.Add(new LampElement
                    {
                        Id = button.Id, Name = button.Name, X = button.X, Y = button.Y,
                        Width = button.Width, Height = button.Height,
                        HideInViewMode = button.HideInViewMode, Lamp = lamp, OnImage = button.OnImage,
                        OffImage = button.OffImage, Caption = button.Caption, OnColour = button.LitColour,
                        OffColour = button.DimColour, FontSize = button.FontSize, FontFamily = button.FontFamily
                    });
                }
                else if ((button.OffImage ?? button.OnImage) is { } still)
                {
                    elements.Add(new StaticImageElement
                    {
                        Id = button.Id, Name = button.Name, X = button.X, Y = button.Y,
                        Width = button.Width, Height = button.Height,
                        HideInViewMode = button.HideInViewMode, Image = still
                    });
                }

                // A switch with neither a lamp nor a picture is dropped.
            }

            return (elements, count);
        }

        /// <summary>
        /// Coin buttons for the denominations the machine's looms take that the layout does not
        /// draw: hidden in View mode, in a row along the bottom, each on its standard key unless a
        /// drawn button already has that key.
        /// </summary>
        private static IEnumerable<LayoutElement> Unplaced(
            ElectrocoinFmlBinding binding, IReadOnlyList<LayoutElement> elements, double canvasHeight)
        {
            var drawn = elements.OfType<ButtonElement>().ToArray();

            // The coins and keys the layout's own buttons already take.
            var coins = new HashSet<CoinDenomination>(
                drawn.Where(b => b.Coin is not null).Select(b => b.Coin!.Value));

            var keys = new HashSet<(int Key, int Modifiers)>(
                drawn.Where(b => b.Key is not null).Select(b => (b.Key!.Key, b.Key.Modifiers)));

            var looms = binding.Profile.AllCoinLooms().ToArray();
            // The row starts 4 from the left and 24 above the canvas bottom, clamped at 0, with a
            // 44 step for a 40-wide button and a 4 gap. On a 600-high canvas the third coin sits
            // at x 92, y 576.
            double x = 4, y = Math.Max(0, canvasHeight - 24);

            foreach (var coin in Enum.GetValues<CoinDenomination>())
            {
                // A coin is added only when no drawn button takes it and at least one loom of the
                // machine accepts it.
                if (coins.Contains(coin) || looms.All(l => l.For(coin) is null)) continue;

                KeyChord chord = StandardCoinKeys.Chord(coin);

                yield return new ButtonElement
                {
                    Id = $"coin-{coin}", Name = $"Coin {coin}",
                    Caption = coin is CoinDenomination.P150 or CoinDenomination.P200 ? $"{CoinDenominations.Pence(coin)}p token" : $"{CoinDenominations.Pence(coin)}p",
                    Coin = coin, Key = keys.Add((chord.Key, chord.Modifiers)) ? chord : null,
                    HideInViewMode = true, X = x, Y = y, Width = 40, Height = 20
                };

                x += 44;
            }
        }

        /// <summary>
        /// The profile for a ROM: the installed one for its SHA-256, or one the profiler drafts and
        /// judges good enough without asking.
        /// </summary>
        private static (RomProfile Profile, string ProfileJson, string Source) ProfileFor(
            string romName, byte[] rom, string sha, ElectrocoinProfileReferences fleet)
        {
            var known = fleet.ExactlyFor(sha);

            if (known is not null) return (known.Profile, known.ProfileJson, "its installed profile");

            // Only the file name of the ROM entry is passed to the profiler.
            var verdict = UnattendedProfile.Judge(ProfilerEngine.Profile(Path.GetFileName(romName), rom, fleet.References));

            if (verdict is { Profile: not null, ProfileJson: not null }) return (verdict.Profile, verdict.ProfileJson, verdict.Explanation);

            // The message shows the first 12 characters of the hash.
            throw new ProgramProfileMissingException(
                $"No installed profile is for {romName} (SHA-256 {sha[..12]}), and none is drafted for it without asking: {verdict.Explanation}. File > New from ROM can profile it.");
        }

        /// <summary>Whether a path is a game set: an existing .gam file whose SYSTEM is one this board claims.</summary>
        private bool IsGameSet(string path) =>
            String.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase) &&
            File.Exists(path) && ClaimsGamSystem(GamFile.ReadSystem(path));

        /// <summary>The set's sound ROM, the file it lists, found with its layout file's way; none when the set names none that is there.</summary>
        private static (byte[]? Bytes, string? Name) SoundRom(GamFile gam, string gamPath)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(gamPath))!;

            // Blank entries are skipped, and the first listed sound that exists is used under its
            // listed file name.
            foreach (string name in gam.Sounds.Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                string found = SetFolder.Find(gamPath, name) ?? Path.Combine(folder, name);

                if (File.Exists(found)) return (File.ReadAllBytes(found), Path.GetFileName(name));
            }

            return (null, null);
        }

        /// <summary>
        /// The installed machines' references, read from the layouts and ROMs folders and cached
        /// until either folder or the layouts folder's write time changes.
        /// </summary>
        private ElectrocoinProfileReferences Fleet(ProgramLayoutContext context)
        {
            // The layouts folder's write time is part of the key, and a missing folder gives "-",
            // so a changed folder forces a reload.
            string marker = Directory.Exists(context.LayoutsFolder)
                ? Directory.GetLastWriteTimeUtc(context.LayoutsFolder).Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "-";

            string key = $"{context.LayoutsFolder}|{context.RomsFolder}|{marker}";

            lock (_gate)
            {
                // The load happens inside the lock, so concurrent callers on a stale key read the
                // folders once.
                if (_fleet is null || _fleet.Value.Key != key)
                    _fleet = (key, ElectrocoinProfileReferences.Load(context.LayoutsFolder, context.RomsFolder));

                return _fleet.Value.Fleet;
            }
        }

        /// <summary>The layouts of this machine are per-machine layouts for the ROM they run; a new ROM makes a new layout.</summary>
        public bool RebindsPrograms => true;

        /// <summary>Re-builds the layout around a different ROM: a new layout, its own ROM and profile, no other differences.</summary>
        public async Task<ProgramRebind> RebindProgramAsync(
            LayoutBundle source, string sourcePath, string programPath, string destinationPath, ProgramLayoutContext context)
        {
            ArgumentNullException.ThrowIfNull(source);
            ArgumentNullException.ThrowIfNull(context);

            // A set this board claims is refused here, while any other path is read as a ROM.
            if (IsGameSet(programPath))
            {
                throw new ProgramLayoutException(
                    "A layout is rebound to a game ROM, not to a game set; choose the set's ROM file.");
            }

            if (source.IsMultiNode)
            {
                throw new ProgramLayoutException(
                    "This layout is a linked club; duplicating with a new ROM covers single machines only.");
            }

            if (source.Manifest.RomVariants.Count > 0)
            {
                throw new ProgramLayoutException(
                    "This layout carries several ROM variants; use the Program menu to choose between them.");
            }

            // The layout's own game, by what it says it runs. A layout that names none has no
            // business being offered a new ROM under this name.
            byte[]? oldRom = source.GameRom();

            if (oldRom is null)
            {
                throw new ProgramLayoutException("This layout carries no game ROM, so there is nothing to replace.");
            }

            if (context.ResolveProfile is null)
            {
                throw new ProgramLayoutException("This front end cannot profile a ROM, so the layout cannot be rebound.");
            }

            byte[] romBytes;

            try
            {
                romBytes = await File.ReadAllBytesAsync(programPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new ProgramLayoutException($"The ROM could not be read: {ex.Message}", ex);
            }

            var known = await context.ResolveProfile(Path.GetFileName(programPath), romBytes);

            if (known is null)
            {
                throw new ProgramLayoutException("No profile was chosen for that ROM, so no copy was made.");
            }

            var (profile, profileJson) = known.Value;

            // A ROM that runs from two program pages cannot be swapped in on its own.
            if (profile.RtsPagedRom)
            {
                throw new ProgramLayoutException(
                    $"{profile.Name} runs from two program pages, which a plain swap cannot supply; use File > New from ROM.");
            }

            string oldSha = AssetHash.Sha256Hex(oldRom);
            string newSha = AssetHash.Sha256Hex(romBytes);

            // Swap the game ROM: every other image the layout carries stays byte for byte.
            var roms = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

            foreach (var (name, bytes) in source.Roms)
            {
                // Every image whose hash matches the old game ROM is dropped, including a copy of
                // it stored under another name.
                if (!String.Equals(AssetHash.Sha256Hex(bytes), oldSha, StringComparison.OrdinalIgnoreCase)) roms[name] = bytes;
            }

            // The new ROM goes in under its own file name. The dictionary ignores case, so it
            // replaces any entry of that name whatever its case.
            roms[Path.GetFileName(programPath)] = romBytes;

            // A fresh Id keeps the copy from sharing the source's identity, and the name comes
            // from the destination file.
            var manifest = source.Manifest with
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = Path.GetFileNameWithoutExtension(destinationPath),
                Cabinet = profile.Cabinet,
                // Only the game ROM's binding moves; every other binding keeps its checksum.
                Roms = source.Manifest.Roms.Select(binding =>
                    binding.Role == RomRole.GameRom ? binding with { Sha256 = newSha } : binding).ToList()
            };

            var rebound = LayoutBundle.Rebuild(
                manifest, new Dictionary<string, byte[]>(source.Assets, StringComparer.OrdinalIgnoreCase), roms,
                profileJson, null, source.OtherEntries);

            var notes = new List<string>();

            // The hashes are compared ignoring case, so the same ROM is detected whatever case the
            // hex is in.
            if (String.Equals(oldSha, newSha, StringComparison.OrdinalIgnoreCase))
                notes.Add("This is the same ROM the layout already runs; the copy is bound to this file and nothing else changes.");

            string rebindNote = $"Now running {profile.Name}. The layout's artwork and arrangement are kept; the machine's own profile replaces the old one, and a button or lamp the new machine does not have will do nothing.";

            return new ProgramRebind(rebound, rebindNote, notes);
        }
    }
}
