namespace Sellaren.Core.Soak;

/// <summary>The verdict of one soak run.</summary>
public enum SoakOutcome
{
    /// <summary>It played to the end and every check held.</summary>
    Pass,
    /// <summary>It played to the end, with findings worth a look.</summary>
    Advisory,
    /// <summary>A check failed.</summary>
    Fail,
    /// <summary>It could not be run.</summary>
    Skip,
}
