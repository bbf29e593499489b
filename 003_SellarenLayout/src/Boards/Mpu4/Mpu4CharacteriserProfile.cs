using Sellaren.Core.Boards.Mpu4;

namespace Sellaren.Layout.Boards.Mpu4;

/// <summary>
/// A cassette's characteriser recipe as the profile stores it: the call and answer pairs, as hex.
/// </summary>
public sealed record Mpu4CharacteriserProfile
{
    /// <summary>The recipe: call, answer, call, answer..., as hex pairs.</summary>
    public required string Recipe { get; init; }

    /// <summary>The recipe as a person reads it: how many of the program's calls it answers.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Scheme => $"a table of {Recipe.Length / 4} calls and answers";

    /// <summary>The characteriser the board is built with.</summary>
    public ICharacteriser Create() => new Mpu4Characteriser(Mpu4Profile.FromHex(Recipe));
}
