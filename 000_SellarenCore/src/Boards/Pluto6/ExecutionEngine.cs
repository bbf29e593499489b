namespace Sellaren.Core.Boards.Pluto6;

/// <summary>Which vintage of core runs a Pluto 6 machine.</summary>
public enum ExecutionEngine
{
    /// <summary>The production core, which decodes each instruction as it runs it.</summary>
    Interpreter,

    /// <summary>The candidate core, measured against the production one.</summary>
    Recompiler,
}
