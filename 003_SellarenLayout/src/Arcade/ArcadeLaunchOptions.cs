namespace Sellaren.Layout.Arcade;

/// <summary>What a launch configuration turns on for the machine it starts.</summary>
public sealed record ArcadeLaunchOptions(
    bool StartGeorge,

    /// <summary>Leave the sound on.</summary>
    bool Sound,

    bool IncludeStats,

    /// <summary>Draw the described graphics clear, so the desktop behind a tile shows through its cell.</summary>
    bool Transparent,

    /// <summary>
    /// Open this machine on its photo skin when it has one.
    /// </summary>
    bool ForcePhotoSkin);
