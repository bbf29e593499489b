using Sellaren.Core.Boards.Pluto6;

namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

/// <summary>
/// Maps between the two spellings the <c>--engine</c> switch uses and the engine value.
///
/// Kept as its own type rather than attached to the switch definitions so it can be read
/// without standing up the whole emulator.
/// </summary>
public static class ExecutionEngineChoice
{
    /// <summary>
    /// The recompiler's spelling on <c>--engine</c>. Declared once because the switch's own text
    /// and this mapping have to agree, and a copy in either place is what let them drift apart.
    /// </summary>
    public const string Recompiler = "recompiler";

    /// <summary>
    /// Reads the switch's text as an engine, case-insensitively. Anything other than
    /// <see cref="Recompiler"/> runs on the interpreter — which is the default, so a caller can
    /// pass whatever the command line carried without checking it first.
    /// </summary>
    public static ExecutionEngine FromChoice(string choice)
        => string.Equals(choice, Recompiler, StringComparison.OrdinalIgnoreCase)
            ? ExecutionEngine.Recompiler
            : ExecutionEngine.Interpreter;
}
