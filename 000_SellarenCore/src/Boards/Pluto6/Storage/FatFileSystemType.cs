namespace Sellaren.Core.Boards.Pluto6.Storage;

/// <summary>The file system a board mounts its compact-flash card as.</summary>
public enum FatFileSystemType
{
    Fat12,
    Fat16,
}
