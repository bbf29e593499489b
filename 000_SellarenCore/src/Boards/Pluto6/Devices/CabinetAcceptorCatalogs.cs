using Sellaren.Core.Boards.Pluto6.Storage;

namespace Sellaren.Core.Boards.Pluto6.Devices;

/// <summary>The coin acceptors a Pluto 6 cabinet can be fitted with.</summary>
public static class CabinetCoinAcceptorCatalog
{
    /// <summary>Every acceptor, the one a board is fitted with by default first.</summary>
    public static IReadOnlyList<CabinetCoinAcceptorIdentity> All { get; } =
    [
        new("Money Controls", "SR5"),
        new("Money Controls", "SR3"),
        new("Comestero", "RM5"),
        new("NRI", "G-13"),
    ];

    /// <summary>The acceptor a fitment names ("Manufacturer ProductCode", any case); null for none or one not listed.</summary>
    public static CabinetCoinAcceptorIdentity? ById(string? id)
        => id is null ? null : All.FirstOrDefault(identity => string.Equals(identity.Id, id, StringComparison.OrdinalIgnoreCase));
}

/// <summary>The note acceptors a Pluto 6 cabinet can be fitted with.</summary>
public static class CabinetNoteAcceptorCatalog
{
    /// <summary>What a fitment stores for a cabinet with no note acceptor.</summary>
    public const string NotFitted = "Not fitted";

    /// <summary>Every acceptor, the one a board is fitted with by default first.</summary>
    public static IReadOnlyList<CabinetNoteAcceptorIdentity> All { get; } =
    [
        new("Innovative Technology", "NV9"),
        new("Innovative Technology", "NV11"),
        new("JCM", "UBA"),
    ];

    /// <summary>The acceptor a fitment names ("Manufacturer ProductCode", any case); null for none or one not listed.</summary>
    public static CabinetNoteAcceptorIdentity? ById(string? id)
        => id is null ? null : All.FirstOrDefault(identity => string.Equals(identity.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whether the stored fitment has a note acceptor at all: null where it leaves that to the
    /// program, false where it says <see cref="NotFitted"/>.
    /// </summary>
    public static bool? FittedFromStored(string? id)
        => id is null ? null : !string.Equals(id, NotFitted, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Where a linked cabinet's masters keep the flag of their shared feature.</summary>
public static class CabinetFeatureCatalog
{
    /// <summary>The masters whose feature flag has been located, by image digest. None has yet.</summary>
    private static readonly IReadOnlyDictionary<string, uint> Pointers = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The address of the master's feature flag (a long, nonzero while the feature runs); null where it is not located.</summary>
    public static uint? MasterFeaturePointer(string? imageSha256)
        => imageSha256 is not null && Pointers.TryGetValue(imageSha256, out var pointer) ? pointer : null;
}
