namespace Sellaren.Layout;

/// <summary>What a node of a multi-cabinet layout is.</summary>
public enum NodeRole
{
    /// <summary>The cabinet that runs the link.</summary>
    Master,
    /// <summary>A player cabinet on the link.</summary>
    Slave,
    /// <summary>Artwork behind the cabinets; it runs nothing.</summary>
    Background,
}
