// Stand-in: the Astra link (see StandInLinkBoard).
namespace Sellaren.Core.Boards.Astra;

/// <summary>Astra boards on one link, the seated one standing for the link.</summary>
public sealed class AstraLinkBoard(AstraConfiguration master, IReadOnlyList<AstraConfiguration> stations, int seat)
    : StandInLinkBoard<AstraBoard>([new AstraBoard(master), .. stations.Select(s => new AstraBoard(s))], seat);
