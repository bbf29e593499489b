using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Electromech;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Electromech;

/// <summary>An electromech as it comes off disk: its circuit's netlist and its profile, and the machine it makes.</summary>
public sealed class ElectromechBoardSet : IBoardSet
{
    public const string BoardKey = "electromech";
    public const string ProfileKey = "electromech";

    private readonly byte[] _netlist;

    private ElectromechBoardSet(string name, ElectromechProfile profile, byte[] netlist)
    {
        Name = name;
        Profile = profile ?? throw new ArgumentNullException(nameof(profile));
        _netlist = netlist ?? throw new ArgumentNullException(nameof(netlist));
    }

    public string Board => BoardKey;
    public string Name { get; }
    public MoneyProfile? Money { get; init; }
    public ElectromechProfile Profile { get; }

    /// <summary>The circuit's netlist; a copy, so callers cannot change the set's.</summary>
    public byte[] Netlist => (byte[])_netlist.Clone();

    /// <summary>Builds a set from a bundle: its netlist (the game ROM) and the profile made for it.</summary>
    public static ElectromechBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var netlist = bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no circuit.");
        var profileJson = bundle.ProfileJsonFor(variantId);
        var profile = ReadProfile(profileJson) ?? throw new InvalidDataException("The layout's profile.json has no electromech section.");
        if (!string.Equals(profile.NetlistSha1, ElectromechProfile.Sha1(netlist), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The layout's electromech profile was made for a different circuit.");
        return new ElectromechBoardSet(bundle.Manifest.Name, profile, netlist) { Money = MoneyProfile.Read(profileJson) };
    }

    /// <summary>Reads a set from its .gam: the netlist its ROM line names, with a profile drafted from it.</summary>
    public static ElectromechBoardSet FromGam(string gamPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);
        var gam = GamFile.Load(gamPath);
        var rom = gam.Rom?.Trim();
        if (string.IsNullOrEmpty(rom)) throw new InvalidDataException($"{Path.GetFileName(gamPath)} names no circuit.");
        var file = SetFolder.Find(gamPath, rom)
            ?? throw new FileNotFoundException($"The .gam names {rom}, which is not in {Path.GetDirectoryName(Path.GetFullPath(gamPath))}.");
        var netlist = File.ReadAllBytes(file);
        var title = gam.Game?.Trim();
        return new ElectromechBoardSet(string.IsNullOrEmpty(title) ? Path.GetFileNameWithoutExtension(gamPath) : title,
            ElectromechProfileGenerator.Generate(netlist), netlist);
    }

    /// <summary>Reads a set from a bare netlist, with a profile drafted from it.</summary>
    public static ElectromechBoardSet FromImage(string netlistPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(netlistPath);
        var full = Path.GetFullPath(netlistPath);
        if (!File.Exists(full)) throw new InvalidDataException($"There is no circuit file at {netlistPath}.");
        var netlist = File.ReadAllBytes(full);
        return new ElectromechBoardSet(Path.GetFileNameWithoutExtension(full), ElectromechProfileGenerator.Generate(netlist), netlist);
    }

    public static ElectromechProfile? ReadProfile(string? profileJson) => ProfileSections.Read(profileJson, ProfileKey, BoardKey, ElectromechProfile.Parse);

    /// <summary>The profile.json a set compiles to: its own section beside the identifying facts.</summary>
    public static string ProfileJson(ElectromechProfile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson(), KnownMoney.Find(BoardKey, profile.NetlistSha1, null));
    }

    public IBoard CreateBoard() => CreateElectromechBoard();

    /// <summary>The machine this set makes, with or without sound, at the given sample rate.</summary>
    public ElectromechBoard CreateElectromechBoard(bool audio = true, int sampleRate = 48_000) =>
        new(Profile.ToConfiguration(_netlist) with { Audio = audio, SampleRate = sampleRate });
}
