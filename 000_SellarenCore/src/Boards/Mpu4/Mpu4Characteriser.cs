namespace Sellaren.Core.Boards.Mpu4;

/// <summary>
/// An MPU4 cassette's characteriser, the security chip the program talks to: each byte the
/// program writes is answered by the byte it then reads back.
/// </summary>
public interface ICharacteriser
{
    /// <summary>Takes a byte the program writes.</summary>
    void Write(byte value);

    /// <summary>The byte the program reads back.</summary>
    byte Read();
}

/// <summary>
/// A characteriser given as a recipe of call and answer pairs: writing a call makes its answer the
/// next read; a call the recipe lacks answers 0.
/// </summary>
public sealed class Mpu4Characteriser : ICharacteriser
{
    private readonly Dictionary<byte, byte> _answers = [];
    private byte _answer;

    /// <summary>A characteriser over <paramref name="recipe"/>: call, answer, call, answer...</summary>
    public Mpu4Characteriser(byte[] recipe)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        for (var i = 0; i + 1 < recipe.Length; i += 2) _answers.TryAdd(recipe[i], recipe[i + 1]);
    }

    public void Write(byte value) => _answer = _answers.GetValueOrDefault(value);

    public byte Read() => _answer;
}
