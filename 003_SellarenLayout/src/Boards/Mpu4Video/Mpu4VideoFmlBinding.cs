/*
 * Adapts FML layout import to MPU-4 Video boards. It hands each lamp, button, coin, digit and reel
 * question to an inner MPU-4 binding. The only thing it adds is turning a video screen record into
 * a monitor element.
 */
using Sellaren.Layout.Boards.Mpu4;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu4Video;

/// <summary>The MPU-4 Video game boards: the MPU-4 program, plus the video program's monitor.</summary>
public sealed class Mpu4VideoFmlBinding(string? coinMech) : IFmlBoardBinding
{
    /// <summary>The FML's <c>type</c> for a video program's screen.</summary>
    public const int VideoScreenType = 15;

    /// <summary>
    /// Built once per instance; a null coin mech becomes "lines", so the parameterless constructor
    /// binds as an MPU-4 with that coin mech.
    /// </summary>
    private readonly IFmlBoardBinding _mpu4 = new Mpu4FmlBinding(coinMech ?? "lines");

    public Mpu4VideoFmlBinding()
        : this(null)
    {
    }

    /// <summary>
    /// The key comes from Mpu4VideoBoardSet.BoardKey, so this binding and the board set report the
    /// same board.
    /// </summary>
    public string BoardKey => Mpu4VideoBoardSet.BoardKey;

    public int? StartInput => _mpu4.StartInput;

    public LampBinding Lamp(int number) => _mpu4.Lamp(number);

    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence) =>
        _mpu4.BindButton(button, input, coinPence);

    public ButtonElement BindButton(FmlRecord record, ButtonElement button, int? input, int? coinPence) =>
        _mpu4.BindButton(record, button, input, coinPence);

    public int? CoinPence(FmlRecord record, int? legendPence) => _mpu4.CoinPence(record, legendPence);

    public IReadOnlyCollection<int> ExtraCommonU32 => _mpu4.ExtraCommonU32;

    public bool LampDigits => _mpu4.LampDigits;

    public (int, int)? Digit(int number) => _mpu4.Digit(number);

    public int? ReelStopKey(int reel, int stop) => _mpu4.ReelStopKey(reel, stop);

    public int StepsPerStop(int stops) => _mpu4.StepsPerStop(stops);

    public int ReelOffset(FmlRecord record, bool reversed) => _mpu4.ReelOffset(record, reversed);

    public int ReelDrawTerm(FmlRecord record) => _mpu4.ReelDrawTerm(record);

    /// <summary>A video screen record becomes the full-screen monitor element; any other record, none.</summary>
    public LayoutElement? BoardElement(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Only records of type 15 match; any other type, including every MPU-4 record, yields null
        // here.
        return record.Type == VideoScreenType
            ? new VideoScreenElement { Name = "Monitor", Source = 0, Fit = ImageFit.Fill }
            : null;
    }
}
