namespace Sellaren.Core.Boards.Pluto6.Storage;

/// <summary>The level a board's input lines rest at where its input catalogue names no input.</summary>
public enum UncataloguedInputLevel
{
    /// <summary>Held low, as a line with its switch closed.</summary>
    Low,

    /// <summary>Pulled high, as an open line.</summary>
    High,
}
