// Stand-in: the MPU5 link (see StandInLinkBoard).
namespace Sellaren.Core.Boards.Mpu5;

/// <summary>MPU5 boards on one link, the seated one standing for the link.</summary>
public sealed class Mpu5LinkBoard(Mpu5Configuration master, IReadOnlyList<Mpu5Configuration> stations, int seat)
    : StandInLinkBoard<Mpu5Board>([new Mpu5Board(master), .. stations.Select(s => new Mpu5Board(s))], seat);
