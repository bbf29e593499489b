namespace Sellaren.Core.Boards.M1ab;

/// <summary>The sound hardware an M1A/B board carries.</summary>
public enum M1abSound
{
    /// <summary>No sample chip: the board's own tones only.</summary>
    None,

    /// <summary>The board's own tone generator.</summary>
    Simple,

    /// <summary>An OKI MSM6376 sample chip.</summary>
    Msm6376,

    /// <summary>A NEC uPD7759C sample chip.</summary>
    Upd7759C,
}
