namespace Sellaren.Layout.Library.Identity;

/// <summary>How far a layout's game ROMs were identified. The detail pane's names stand beside these:
/// <see cref="Verdict"/> is <see cref="Identified"/>, <see cref="NeedsDownload"/> is <see cref="InCloud"/>,
/// <see cref="MissingRoms"/> is <see cref="RomsNotFound"/>, <see cref="NoRoms"/> is <see cref="NoGameRoms"/>.</summary>
public enum IdentityState
{
    /// <summary>Not looked at yet.</summary>
    Pending,
    /// <summary>Every game ROM was found and hashed.</summary>
    Identified,
    /// <summary>Its game ROMs are in the cloud.</summary>
    InCloud,
    /// <summary>A game ROM is missing.</summary>
    RomsNotFound,
    /// <summary>It names no game ROM.</summary>
    NoGameRoms,
    Verdict = Identified,
    NeedsDownload = InCloud,
    MissingRoms = RomsNotFound,
    NoRoms = NoGameRoms,
}
