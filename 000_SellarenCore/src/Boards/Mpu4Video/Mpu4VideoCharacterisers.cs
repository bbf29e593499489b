using Sellaren.Core.Boards.Mpu4;

namespace Sellaren.Core.Boards.Mpu4Video;

/// <summary>A characteriser that answers each byte with the byte itself.</summary>
public sealed class EchoCharacteriser : ICharacteriser
{
    private byte _last;

    public void Write(byte value) => _last = value;

    public byte Read() => _last;
}

/// <summary>A characteriser that answers byte <c>n</c> with entry <c>n</c> of its table; a byte past the table answers 0.</summary>
public sealed class TableCharacteriser(byte[] table) : ICharacteriser
{
    private readonly byte[] _table = table ?? throw new ArgumentNullException(nameof(table));
    private byte _answer;

    public void Write(byte value) => _answer = value < _table.Length ? _table[value] : (byte)0;

    public byte Read() => _answer;
}

/// <summary>A characteriser that answers with its sequence in turn, one step a write, starting again after the last.</summary>
public sealed class BwbVideoCharacteriser(byte[] sequence) : ICharacteriser
{
    private readonly byte[] _sequence = sequence ?? throw new ArgumentNullException(nameof(sequence));
    private int _position = -1;

    public void Write(byte value) => _position = _sequence.Length == 0 ? -1 : (_position + 1) % _sequence.Length;

    public byte Read() => _position < 0 ? (byte)0 : _sequence[_position];
}
