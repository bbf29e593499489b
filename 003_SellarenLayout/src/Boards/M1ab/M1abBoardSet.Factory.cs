using Sellaren.Core.Boards;
using Sellaren.Core.Boards.M1ab;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;
using Sellaren.Layout.Import.Fml;

namespace Sellaren.Layout.Boards.M1ab;

public sealed partial class M1abBoardSet
{
    /// <summary>The bundle entry that carries the layout's 8 KB factory battery.</summary>
    public const string FactoryRamEntry = "m1ab/factory.ram";

    /// <summary>How much of the head of a layout file is decrypted to read its sections.</summary>
    public const int LayoutHeadBytes = 4 * 1024 * 1024;

    /// <summary>The bundle entries this board-set adds: its battery, when it is 8 KB.</summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // A battery of any other size, such as one read from a path in FromGam, is left out of the
        // bundle.
        if (Battery is { Length: 8 * 1024 } battery) entries[FactoryRamEntry] = battery;
        return entries;
    }

    /// <summary>
    /// An entry that is not exactly 8 KB is ignored, and the board then starts with no battery.
    /// </summary>
    private static byte[]? FactoryRam(LayoutBundle bundle) =>
        bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var ram) && ram.Length == 8 * 1024 ? ram : null;

    public IBoard CreateBoard() => CreateM1abBoard();

    /// <summary>The emulated board, with the given battery in place of the board-set's own when one is given.</summary>
    public M1abBoard CreateM1abBoard(bool audio = true, byte[]? battery = null, int sampleRate = 48000) =>
        new(Profile.ToConfiguration(_program, _sound, battery ?? Battery, _dotMatrix) with
        {
            Audio = audio,
            SampleRate = sampleRate,
            Fitment = Fitment,
        });
}
