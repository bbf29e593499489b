namespace Sellaren.Core.Profiler;

/// <summary>What profiling a ROM found it to be.</summary>
public enum RomTriageClass
{
    /// <summary>An installed profile matches it exactly.</summary>
    Known,
    /// <summary>A recognised game with no exact profile, but a sibling to draft one from.</summary>
    Unknown,
    /// <summary>A recognised game with no donor; a profile can be derived from scratch.</summary>
    Derivable,
    /// <summary>A recognised board family whose starter cabinet cannot be built automatically.</summary>
    DerivableNotPlayable,
    /// <summary>Not a program: blank, corrupt or data.</summary>
    Noise,
    /// <summary>More than one family fits it equally.</summary>
    Ambiguous,
}
