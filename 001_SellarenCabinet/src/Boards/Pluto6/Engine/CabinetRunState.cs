/*
 * Lists cabinet run states; Starting comes first, so it is the default value.
 */
namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

public enum CabinetRunState
{
    Starting,
    Booting,
    Running,
    Paused,
    Error,
    Stopped,
}
