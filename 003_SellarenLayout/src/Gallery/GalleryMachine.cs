using System.Collections.Generic;
using Sellaren.Core.Boards.Electrocoin;

namespace Sellaren.Layout.Gallery;

/// <summary>One machine in the gallery grid: a display name, its family grouping, and its configs.</summary>
public sealed record GalleryMachine(
    string BundlePath,
    string DisplayName,
    string RomName,
    string Family,
    string FamilyAccent,
    int FamilyRank,
    Cabinet Cabinet,
    bool DefaultSkinIsPhoto,
    string? DefaultSkinId,
    byte LayoutDipByte,
    IReadOnlyList<MachineConfig> Configs,
    MachineConfig? HeadlineConfig)
{
    /// <summary>Which pipeline opens this entry; defaults to the Electrocoin board.</summary>
    public string Board { get; init; } = "electrocoin";

    /// <summary>How many resolved configs back this machine (1 for a one-skin bundle, more for a config set).</summary>
    public int ConfigCount => Configs.Count;

    /// <summary>The headline jackpot, or empty when no config resolved one.</summary>
    public string JackpotLabel => HeadlineConfig?.JackpotLabel ?? string.Empty;

    /// <summary>The headline stake, or empty when no config resolved one.</summary>
    public string StakeLabel => HeadlineConfig?.StakeLabel ?? string.Empty;
}
