using System.Text.Json;
using System.Text.Json.Nodes;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mach2000;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mach2000;

/// <summary>
/// A MACH2000E set, built for the <see cref="Mach2000RevolutionBoard"/>: the master's and the
/// slave's programs joined into one 64 KB image, master first. The profile identifies the image
/// by its digest and takes its coins, Start and reels as the MACH2000A's.
/// </summary>
public sealed class Mach2000RevolutionBoardSet : IBoardSet
{
    public const string BoardKey = "mach2000e";
    public const string ProfileKey = "mach2000e";

    /// <summary>
    /// This is held privately; ProgramJoined hands out a clone, so callers cannot change the
    /// board's image.
    /// </summary>
    private readonly byte[] _joined;

    private Mach2000RevolutionBoardSet(string name, Mach2000RevolutionProfile profile, byte[] joined)
    {
        Name = name;
        Profile = profile;
        _joined = joined;
    }

    public string Board => BoardKey;
    public string Name { get; }
    /// <summary>The money settings read from the layout's profile.</summary>
    public MoneyProfile Money { get; init; }
    public Mach2000RevolutionProfile Profile { get; }

    /// <summary>The joined image (master half, then slave half), as a copy.</summary>
    public byte[] ProgramJoined => (byte[])_joined.Clone();

    // ----- Import: profile → joined image + board ------------------------

    /// <summary>
    /// The set a layout supplies: its game ROM as the joined image, checked against the
    /// digest in the layout's <c>mach2000e</c> profile.
    /// </summary>
    public static Mach2000RevolutionBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var image = RomImage.Decode(bundle.GameRom(variantId)
            ?? throw new InvalidDataException("The layout has no game ROM."));
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException("The layout's profile.json has no mach2000e section.");
        // The digest is compared without regard to case, so upper- and lower-case hex both match.
        if (!string.Equals(profile.ProgramSha1, Mach2000RevolutionProfile.Sha1(image),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The layout's MACH2000E profile was made for different programs.");
        // Money settings are read from the same variant's profile.json as the profile.
        return new Mach2000RevolutionBoardSet(bundle.Manifest.Name, profile, image)
            { Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)) };
    }

    /// <summary>
    /// A MACH2000E game set from its <c>.gam</c>: the two programs it names, read from the set's
    /// folder and joined master first (<see cref="ProgramFiles"/> says which is which), named
    /// after the set's game or else the file.
    /// </summary>
    public static Mach2000RevolutionBoardSet FromGam(string gamPath)
    {
        var gam = GamFile.Load(gamPath);
        var (master, slave) = ProgramFiles(gam);
        // This is used only in the missing-file message; a path with no directory gives ".".
        string folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        // The folder is listed once, not once per name.
        var files = SetFolder.Files(gamPath);
        // File names are matched case-insensitively against a single listing. A missing program
        // throws FileNotFoundException naming the folder.
        byte[] Read(string name) => RomImage.Load(
            files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"The .gam names {name}, which is not in {folder}."));

        // The master's program comes first in the joined image and the slave's after it; the
        // digest below is taken over this order.
        byte[] image = Mach2000RevolutionProfile.Join(Read(master), Read(slave));
        string? game = gam.Game?.Trim();
        // A blank or whitespace game name falls back to the .gam's file name.
        string name = game is { Length: > 0 } ? game : Path.GetFileNameWithoutExtension(gamPath);
        var profile = new Mach2000RevolutionProfile
        {
            ProgramSha1 = Mach2000RevolutionProfile.Sha1(image),
            StartInput = 0,
            Provenance = $"master {master}, slave {slave} (by MAME's castrev names or the ROM line order: " +
                         "unconfirmed); coins, Start and reels as the MACH2000A's",
        };
        return new Mach2000RevolutionBoardSet(name, profile, image);
    }

    /// <summary>
    /// A joined image opened directly: 65536 bytes with the master's 32 KB first.
    /// </summary>
    public static Mach2000RevolutionBoardSet FromImage(string imagePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        string fullPath = Path.GetFullPath(imagePath);
        // A missing file is reported as InvalidDataException, not FileNotFoundException.
        if (!File.Exists(fullPath))
            throw new InvalidDataException("There is no program file at " + imagePath + ".");
        byte[] image = RomImage.Load(fullPath);
        // Only exactly 65536 bytes is accepted, so a single 32 KB program is rejected.
        if (image.Length != 65536)
            throw new InvalidDataException(
                $"it is {image.Length} bytes, and a MACH2000E image is the master's 32 KB then the " +
                "slave's (65536 bytes). The board runs two CPUs, so one program alone cannot stand in " +
                "for both: open the set's .gam, or join the two programs into one file.");
        var profile = new Mach2000RevolutionProfile
        {
            ProgramSha1 = Mach2000RevolutionProfile.Sha1(image),
            StartInput = 0,
            Provenance = "a joined program image (master's 32 KB, then the slave's); " +
                         "coins, Start and reels as the MACH2000A's",
        };
        return new Mach2000RevolutionBoardSet(Path.GetFileNameWithoutExtension(fullPath), profile, image);
    }

    /// <summary>
    /// Which of the programs a <c>.gam</c> names is which: by name (<c>…p2</c> master,
    /// <c>…p1</c> slave), else the first <c>ROM</c> line and the set's <c>SlaveROM</c> or
    /// <c>ROM2</c> line, else the first two <c>ROM</c> lines in order.
    /// </summary>
    public static (string Master, string Slave) ProgramFiles(GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);
        var roms = gam.Values("ROM").Select(r => r.Trim()).Where(r => r.Length > 0).ToList();
        // A set may name the slave's program on a line of its own.
        string? slaveName = gam.Values("SlaveROM").Concat(gam.Values("ROM2"))
            .Select(r => r.Trim()).FirstOrDefault(r => r.Length > 0);
        // The slave's own line is added to the ROM names, dropping a name already present
        // regardless of case, so each file is seen once.
        var all = slaveName is null ? roms
            : roms.Append(slaveName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The master is the first name whose base ends in p2 and the slave the first that ends in
        // p1. This rule applies only when both are found.
        string? master = all.FirstOrDefault(r => Path.GetFileNameWithoutExtension(r)
            .EndsWith("p2", StringComparison.OrdinalIgnoreCase));
        string? slave = all.FirstOrDefault(r => Path.GetFileNameWithoutExtension(r)
            .EndsWith("p1", StringComparison.OrdinalIgnoreCase));
        if (master is not null && slave is not null)
            return (master, slave);
        // Otherwise a separate slave line pairs with the first ROM line as master.
        if (slaveName is not null && roms.Count > 0)
            return (roms[0], slaveName);
        // With no slave line, at least two ROM lines are needed, and the first two are taken in
        // order.
        if (roms.Count < 2)
            throw new InvalidDataException("A MACH2000E set names two programs, the master's and the slave's.");
        return (roms[0], roms[1]);
    }

    // ----- Profile plumbing ----------------------------------------------

    /// <summary>The <c>mach2000e</c> section of a bundle's <c>profile.json</c>, or <c>null</c> if absent.</summary>
    public static Mach2000RevolutionProfile? ReadProfile(string? profileJson) =>
        ProfileSections.Read(profileJson, BoardKey, ProfileKey, Mach2000RevolutionProfile.Parse);

    /// <summary>
    /// A bundle's <c>profile.json</c> with this board's section built from <paramref name="profile"/>.
    /// </summary>
    public static string ProfileJson(Mach2000RevolutionProfile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson());
    }

    /// <summary>
    /// The generic board takes the defaults: audio on, no battery image, 48000 Hz.
    /// </summary>
    public IBoard CreateBoard() => CreateRevolutionBoard();

    /// <summary>
    /// Audio and sample rate are applied with "with" after ToConfiguration, so they override
    /// whatever the configuration carries.
    /// </summary>
    public Mach2000RevolutionBoard CreateRevolutionBoard(bool audio = true, byte[]? battery = null,
        int sampleRate = 48000) =>
        new(Profile.ToConfiguration(_joined, battery) with { Audio = audio, SampleRate = sampleRate });
}
