using System;
using System.IO;
using System.Security.Cryptography;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.ReelSymbols;

namespace Sellaren.Layout.Boards.Electrocoin;

/// <summary>
/// The <c>electrocoin</c> board: bundle loading, profile/ROM validation, Machine creation, and DIP
/// switch access (F24 Electrocoin board profiles). The symbol catalogue and DIP accessor shape are the
/// frontends' (S45-S46); this wires the Core Machine + profiles to them.
/// </summary>
public sealed class ElectrocoinBoardSet : IBoardSet
{
    /// <summary>
    /// This is the same string EfmeImportPlatform stamps on imported .efme bundles.
    /// </summary>
    public const string BoardKey = "electrocoin";

    /// <summary>The one symbol alphabet every electrocoin title reads from (F24).</summary>
    public static IReelSymbolCatalogue ReelSymbols => ElectrocoinReelSymbols.Instance;

    // Heavy ROM bytes are shared across sessions, never cloned per open.
    private readonly byte[] _gameRom;
    /// <summary>
    /// Null when the variant has no page B ROM.
    /// </summary>
    private readonly byte[]? _pageB;

    /// <summary>
    /// Arrays are stored as given. FromRom clones before calling here, so a caller's later writes
    /// do not reach the set.
    /// </summary>
    private ElectrocoinBoardSet(string name, byte[] gameRom, byte[]? pageB, RomProfile profile, byte? dipByte)
    {
        Name = name;
        _gameRom = gameRom;
        _pageB = pageB;
        Profile = profile;
        DipByte = dipByte;
    }

    public string Board => BoardKey;
    public string Name { get; }
    public RomProfile Profile { get; }

    /// <summary>Optional configured default DIP byte from the manifest (the user's DIP control wins).</summary>
    public byte? DipByte { get; }

    /// <summary>The money settings read from the bundle's profile (F19 money charter).</summary>
    public MoneyProfile Money { get; init; }

    /// <summary>SHA1 hex of the game ROM: the adjustments <c>MachineID</c> (F24).</summary>
    public string ProgramRomSha1 =>
        Convert.ToHexString(SHA1.HashData(_gameRom));

    /// <summary>A copy of the game ROM bytes, for profile discovery (<c>EmProfileDiscovery.RahiFromRom</c>).</summary>
    public byte[] GameRom => (byte[])_gameRom.Clone();

    /// <summary>A copy of the page B ROM when present.</summary>
    public byte[]? GameRomPageB => _pageB is null ? null : (byte[])_pageB.Clone();

    /// <summary>Load from a LayoutBundle: select the variant's game ROM + sidecar profile, validate.</summary>
    public static ElectrocoinBoardSet Load(LayoutBundle bundle, string? variantId = null,
        BundleProfileHeals? heals = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        // A bundle without a game ROM for this variant is rejected instead of building a set with
        // no program.
        byte[] game = bundle.GameRom(variantId)
                      ?? throw new InvalidDataException("The layout has no game ROM.");
        // The sidecar profile is checked against these exact ROM bytes, with heals optional.
        RomProfile profile = BundleProfileLoader.LoadValidated(game, bundle.ProfileJsonFor(variantId), heals);
        // The variant's profile JSON is read a second time for the money settings. The manifest
        // DIP byte is only the default.
        return new ElectrocoinBoardSet(
            bundle.Manifest.Name, game, bundle.GamePageBRom(variantId), profile, bundle.Manifest.DipSwitches)
            {
                Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId))
            };
    }

    /// <summary>Direct construction from ROM bytes + profile (tests, and post-rebind re-validation).</summary>
    public static ElectrocoinBoardSet FromRom(string name, byte[] gameRom, byte[]? pageB,
        RomProfile profile, byte? dipByte = null)
    {
        ArgumentNullException.ThrowIfNull(gameRom);
        ArgumentNullException.ThrowIfNull(profile);
        // Both ROMs are cloned, so the set never shares the caller's arrays.
        return new(name, (byte[])gameRom.Clone(), pageB is null ? null : (byte[])pageB.Clone(), profile, dipByte);
    }

    /// <summary>
    /// The generic board path always uses default options, the nine-stitch default.
    /// </summary>
    public IBoard CreateBoard() => CreateMachine();

    /// <summary>
    /// A fresh, independent Machine. Call once per WorkerSession and again for every locally opened
    /// client; never share one Machine or a session's SeededRandom.
    /// <paramref name="options"/> carries a desk's 043 PROM grant (<see cref="ElectrocoinBoardOptions.SameStitchPromGranted"/>,
    /// F73 Reel count charter); <see langword="null"/> is the nine-stitch default.
    /// </summary>
    public Machine CreateMachine(ElectrocoinBoardOptions? options = null) =>
        new(_gameRom, Profile, DipByte, _pageB, options);
}
