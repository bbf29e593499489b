using System.Text.Json.Serialization;

namespace Sellaren.Core.Boards.Pluto6.Programs;

/// <summary>What part a program plays in a cabinet.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ProgramRole>))]
public enum ProgramRole
{
    /// <summary>Not known: the program was never watched in a cabinet.</summary>
    Unknown,

    /// <summary>A single machine's own program.</summary>
    Station,

    /// <summary>The top box that runs a linked cabinet's shared feature and meters.</summary>
    Master,

    /// <summary>A board a master drives, which runs no game of its own.</summary>
    Slave,

    /// <summary>An expansion board of a linked cabinet.</summary>
    Expansion,
}
