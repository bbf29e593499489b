namespace Sellaren.Layout.Library;

/// <summary>Which unit of a linked game a file is. The boards name a group's first unit the master, the front
/// or player one, and those names are <see cref="TopBox"/>; the others are <see cref="Player"/>.</summary>
public enum LinkedUnit
{
    /// <summary>Not a linked unit.</summary>
    None,
    /// <summary>The top box, or the group's master.</summary>
    TopBox,
    /// <summary>A player unit.</summary>
    Player,
    CabinetTop = TopBox,
    Master = TopBox,
    Front = TopBox,
    PlayerOne = TopBox,
    Slave = Player,
    Second = Player,
    PlayerTwo = Player,
}
