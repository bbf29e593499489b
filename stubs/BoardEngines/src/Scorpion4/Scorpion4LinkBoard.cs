// Stand-in: the Scorpion 4 link (see StandInLinkBoard).
namespace Sellaren.Core.Boards.Scorpion4;

/// <summary>Scorpion 4 cartridges on one link, the seated one standing for the link.</summary>
public sealed class Scorpion4LinkBoard((Scorpion4Configuration Configuration, int LinkType)[] units, int seat)
    : StandInLinkBoard<Scorpion4Board>([.. units.Select(u => new Scorpion4Board(u.Configuration))], seat)
{
    /// <summary>Each unit's link type, in unit order.</summary>
    public IReadOnlyList<int> LinkTypes { get; } = [.. units.Select(u => u.LinkType)];
}
