namespace Sellaren.Core.Boards.Pluto6.Devices;

/// <summary>One frame a video card put out: <paramref name="Pixels"/> holds BGRA bytes, row by row.</summary>
public sealed record CalypsoFrame(int Width, int Height, byte[] Pixels);

/// <summary>One ccTalk request a device answered, and the board cycle it was made on.</summary>
public sealed record CcTalkExchange(long Cycle, byte[] Request, byte[] Response);

/// <summary>The other names a board's lamps answer to: alias to the lamp it names.</summary>
public sealed record CabinetLampAliases(IReadOnlyDictionary<string, string> ByAlias)
{
    /// <summary>No aliases.</summary>
    public static CabinetLampAliases None { get; } = new(new Dictionary<string, string>());
}
