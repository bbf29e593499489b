namespace Sellaren.Layout.Arcade;

/// <summary>A wall of machines, saved so the arrangement can be edited and made again.</summary>
public sealed class ArcadeLibrary
{
    public string Name { get; set; } = "";

    public int Columns { get; set; }

    public int Rows { get; set; }

    /// <summary>Where the sheet sits when it does not fill the work area.</summary>
    public string Anchor { get; set; } = "centre";

    /// <summary>
    /// A new library starts with George and sound on; stats, transparency and the photo-skin filter
    /// start off.
    /// </summary>
    public bool StartGeorge { get; set; } = true;

    public bool Sound { get; set; } = true;

    public bool IncludeStats { get; set; }

    public bool Transparent { get; set; }

    /// <summary>
    /// List only machines that have a photo skin.
    /// </summary>
    public bool DxOnly { get; set; }

    /// <summary>The machines, one path each.</summary>
    public List<string> Machines { get; set; } = [];
}
