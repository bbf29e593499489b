namespace Sellaren.Layout.Library;

/// <summary>Where a library field's value came from. <see cref="LayoutHeader"/> is <see cref="Header"/>
/// and <see cref="Filing"/> is <see cref="Folder"/>.</summary>
public enum LibraryFieldSource
{
    /// <summary>Nothing gave a value.</summary>
    None,
    /// <summary>The scan looked and found no value.</summary>
    Unknown,
    /// <summary>The file's own name.</summary>
    Filename,
    /// <summary>The folder it is filed under.</summary>
    Folder,
    /// <summary>The Game line of its .gam.</summary>
    GameLine,
    /// <summary>The layout file's own header.</summary>
    Header,
    /// <summary>The bundle's layout.json.</summary>
    Manifest,
    /// <summary>The ROM catalogue.</summary>
    Catalogue,
    /// <summary>What the operator typed.</summary>
    User,
    /// <summary>The operator marked the value wrong.</summary>
    Wrong,
    LayoutHeader = Header,
    Filing = Folder,
}
