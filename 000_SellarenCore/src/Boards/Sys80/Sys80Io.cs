namespace Sellaren.Core.Boards.Sys80;

/// <summary>One entry of a System 80 game's output table: what the output drives, and which one.</summary>
public readonly record struct Sys80Io(Sys80IoType Type, byte Index);
