namespace Sellaren.Core.Cpu.Tms99xx;

/// <summary>The instruction timing a TMS99xx-family board runs its CPU at.</summary>
public enum Tms99xxTiming
{
    /// <summary>The TMS9900's own cycle counts.</summary>
    Stock,
    /// <summary>The TMS9995's cycle counts, with its on-chip RAM.</summary>
    Tms9995,
    /// <summary>Stock counts with the wait states of slow external memory.</summary>
    Slow,
    /// <summary>Counts as the board's own program was timed against.</summary>
    Awe,
}
