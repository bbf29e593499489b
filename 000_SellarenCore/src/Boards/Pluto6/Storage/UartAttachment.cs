namespace Sellaren.Core.Boards.Pluto6.Storage;

/// <summary>What a board's serial port is wired to.</summary>
public enum UartAttachment
{
    /// <summary>Nothing: the port idles.</summary>
    None,

    /// <summary>The community link that joins a cabinet's master to its stations.</summary>
    CommunityLink,
}
