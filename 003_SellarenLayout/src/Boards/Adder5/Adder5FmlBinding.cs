namespace Sellaren.Layout.Boards.Adder5;

using Sellaren.Layout.Boards.Scorpion5;
using Sellaren.Layout.Import;

/// <summary>
/// The Adder 5/6's elements: the Scorpion 5's, through its binding directly,
/// plus a video screen (FML type <b>31, VideoScreen</b>) whose orientation
/// property is read as an extra specific value.
/// </summary>
public sealed class Adder5FmlBinding : IFmlBoardBinding
{
    /// <summary>The FML type that marks a video screen on this board.</summary>
    public const int VideoScreenType = 31;

    /// <summary>The property that tells a screen's orientation.</summary>
    public const int OrientationProperty = 1;

    private readonly Scorpion5FmlBinding _main = new();
    private readonly Dictionary<(int, int), int> _specific;
    /// <summary>
    /// Counts the screens handed out by BoardElement, so numbering belongs to each binding
    /// instance; a fresh binding starts again at screen 1.
    /// </summary>
    private int _screens;

    /// <summary>A binding with no video screen met yet.</summary>
    public Adder5FmlBinding()
    {
        // The table is copied, so adding the screen entry leaves the Scorpion 5 binding's table
        // untouched.
        _specific = new Dictionary<(int, int), int>(_main.ExtraSpecific)
        {
            [(VideoScreenType, OrientationProperty)] = 4,
        };
    }

    /// <inheritdoc/>
    public string BoardKey => Adder5BoardSet.BoardKey;

    /// <inheritdoc/>
    public IReadOnlyCollection<int> ExtraCommonU32 => _main.ExtraCommonU32;

    /// <inheritdoc/>
    public IReadOnlyDictionary<(int, int), int> ExtraSpecific => _specific;

    /// <summary>The orientation property (1) each of a layout's video screens declares, in record order.</summary>
    public static IReadOnlyList<int> ScreenOrientations(byte[] decoded)
    {
        ArgumentNullException.ThrowIfNull(decoded);
        var probe = new Adder5FmlBinding();
        // Form records are tried first. When they give null, the stream is read from the sections'
        // end with this board's extras, so screen orientations are parsed.
        IReadOnlyList<FmlRecord> records = FmlImporter.FormRecords(decoded, FmlSections.Read(decoded))
            ?? FmlStreamReader.Read(decoded, FmlSections.Read(decoded).End,
                probe.ExtraCommonU32, null, probe.ExtraSpecific);
        // A layout without video screens gives an empty list.
        return records
            .Where(r => r.Type == VideoScreenType)
            .Select(r => (int)r.SpecificInt(OrientationProperty))
            .ToArray();
    }

    /// <inheritdoc cref="Scorpion5FmlBinding.Lamp"/>
    public LampBinding? Lamp(int number) => _main.Lamp(number);

    /// <inheritdoc/>
    public ButtonElement? BindButton(ButtonElement button, int? input, int? coinPence) =>
        _main.BindButton(button, input, coinPence);

    /// <inheritdoc/>
    public ButtonElement? BindButton(FmlRecord record, ButtonElement button, int? input, int? coinPence) =>
        _main.BindButton(record, button, input, coinPence);

    /// <inheritdoc/>
    public (int, int)? Digit(int number) => _main.Digit(number);

    /// <inheritdoc/>
    public int? ReelStopKey(int reel, int stop) => _main.ReelStopKey(reel, stop);

    /// <inheritdoc/>
    public int StepsPerStop(int stops) => _main.StepsPerStop(stops);

    /// <inheritdoc/>
    public int StepsPerStop(FmlRecord record, int stops) => _main.StepsPerStop(record, stops);

    /// <inheritdoc/>
    public int ReelTurn(FmlRecord record) => _main.ReelTurn(record);

    /// <inheritdoc/>
    public int ReelOffset(FmlRecord record, bool reversed) => _main.ReelOffset(record, reversed);

    /// <inheritdoc/>
    public LayoutElement? BoardElement(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (record.Type != VideoScreenType)
        {
            return _main.BoardElement(record);
        }

        // The first screen is named Video screen 1 with Source 0: the name counts from one, Source
        // from zero.
        return new VideoScreenElement
        {
            Name = $"Video screen {++_screens}",
            Source = _screens - 1,
            Fit = ImageFit.Fill,
        };
    }
}
