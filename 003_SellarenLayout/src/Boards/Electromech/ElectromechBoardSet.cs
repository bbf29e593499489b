using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Electromech;
using Sellaren.Core.Boards.Electromech.Netlist;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Electromech;

/// <summary>
/// An electromechanical machine as the bundle sees it: a name, its circuit (the netlist, carried as
/// the bundle's game ROM) and the profile that says which switches and solenoids are which.
/// </summary>
public sealed class ElectromechBoardSet : IBoardSet
{
    public const string BoardKey = "electromech";

    /// <summary>The netlist is kept as given; <see cref="Netlist"/> hands out copies.</summary>
    private readonly byte[] _netlist;

    private ElectromechBoardSet(string name, ElectromechProfile profile, byte[] netlist)
    {
        Name = name;
        Profile = profile;
        _netlist = netlist;
    }

    public string Board => BoardKey;
    public string Name { get; }

    /// <summary>The bundle's money profile.</summary>
    public MoneyProfile? Money { get; init; }

    public ElectromechProfile Profile { get; }

    /// <summary>The circuit's netlist, as a copy.</summary>
    public byte[] Netlist => (byte[])_netlist.Clone();

    /// <summary>
    /// The set a bundle carries. A bundle without an electromech profile has one drafted from its
    /// circuit; a profile worked from another circuit is refused.
    /// </summary>
    public static ElectromechBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var netlist = bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no circuit.");
        if (!EmNetlist.LooksLikeNetlist(netlist))
            throw new InvalidDataException("The layout's circuit is not a netlist.");
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId)) ?? ElectromechProfileGenerator.Generate(netlist);
        // Sha1 writes upper case and a stored profile may not, so the case is ignored.
        if (!string.Equals(profile.NetlistSha1, ElectromechProfile.Sha1(netlist), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The layout's electromech profile was made for a different circuit.");
        return new ElectromechBoardSet(bundle.Manifest.Name, profile, netlist)
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)),
        };
    }

    /// <summary>The machine's own set, from its <c>.gam</c>: the netlist its ROM line names, with a drafted profile.</summary>
    public static ElectromechBoardSet FromGam(string gamPath)
    {
        var gam = GamFile.Load(gamPath);
        var rom = gam.Rom?.Trim();
        if (rom is not { Length: > 0 }) throw new InvalidDataException($"{Path.GetFileName(gamPath)} names no circuit.");
        var path = SetFolder.Find(gamPath, rom)
                   ?? throw new FileNotFoundException($"The .gam names {rom}, which is not in its set's folder.");
        var set = FromImage(path);
        return gam.Game?.Trim() is { Length: > 0 } game ? new ElectromechBoardSet(game, set.Profile, set._netlist) : set;
    }

    /// <summary>A bare circuit file, with a drafted profile.</summary>
    public static ElectromechBoardSet FromImage(string netlistPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(netlistPath);
        var netlist = File.ReadAllBytes(netlistPath);
        if (!EmNetlist.LooksLikeNetlist(netlist))
            throw new InvalidDataException($"{Path.GetFileName(netlistPath)} is not a netlist.");
        return new ElectromechBoardSet(Path.GetFileNameWithoutExtension(netlistPath), ElectromechProfileGenerator.Generate(netlist), netlist);
    }

    public static ElectromechProfile? ReadProfile(string? profileJson)
        => ProfileSections.Read(profileJson, BoardKey, "electromech", ElectromechProfile.Parse);

    public static string ProfileJson(ElectromechProfile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson());
    }

    public IBoard CreateBoard() => CreateElectromechBoard();

    public ElectromechBoard CreateElectromechBoard(bool audio = false, int sampleRate = 48_000)
        => new(EmNetlist.Read(_netlist), Profile, audio, sampleRate);
}
