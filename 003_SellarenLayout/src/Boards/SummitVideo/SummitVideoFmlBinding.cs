using System.Globalization;
using Sellaren.Core.Boards;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.SummitVideo;

/// <summary>
/// Translates FML's Push-Over board records into the black box's names:
/// inputs and lamps into SelriDor's wiring, and the monitor record into a
/// video screen.
/// </summary>
public sealed class SummitVideoFmlBinding : IFmlBoardBinding
{
    public const int Start = 16;
    public const int MonitorType = 33;

    private const int FirstSelriDorLamp = 16;
    /// <summary>
    /// This is in the array's numbering, as compared in CoinPence. SelriDor 18 is port 2, bit 2,
    /// which is row 3, giving 3 × 8 + 2 = 26.
    /// </summary>
    private const int FiftyPenceInput = 26;

    /// <summary>
    /// Indexed by port to give the row. For example, SelriDor 13 is port 1, bit 5, which is row 2,
    /// giving 2 × 8 + 5 = 21.
    /// </summary>
    private static readonly int[] RowOfPort = [0, 2, 3, 1];

    public string BoardKey => SummitVideoBoardSet.BoardKey;

    public int? StartInput => Start;

    /// <summary>FML's input number under SelriDor's numbering, or <c>null</c>.</summary>
    /// <remarks>
    /// Both SelriDor's wiring and the controller array's numbering are columns
    /// per row. SelriDor's is a port's column times 8 plus the bit; the
    /// array's is the row times 8 plus that column.
    /// </remarks>
    public static int? Input(int selridor) =>
        selridor is < 0 or >= 32 ? null : RowOfPort[selridor / 8] * 8 + selridor % 8;

    public LampBinding? Lamp(int number)
    {
        // Lamps 16 to 31 become 16 slots of 8 per row. Lamp 27 is offset 11, giving row 1, column
        // 3, and any other lamp number gets no binding.
        int offset = number - FirstSelriDorLamp;
        if (offset is < 0 or >= 16)
        {
            return null;
        }
        return new LampBinding(offset / 8, offset % 8);
    }

    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        // A button with no input is left as it is.
        if (input is not { } number)
        {
            return button;
        }
        if (Input(number) is not { } wired)
        {
            // A wire no switch reaches.
            return button with { Input = null, Key = null };
        }
        // A null coin value keeps the button's own.
        return button with
        {
            Input = wired.ToString(CultureInfo.InvariantCulture),
            CoinPence = coinPence ?? button.CoinPence,
        };
    }

    /// <summary>
    /// The coin value of a record without a legend value: 50 pence when its
    /// field 41 is set and its field 24 is wired to the fifty-pence input.
    /// </summary>
    public int? CoinPence(FmlRecord record, int? legendPence)
    {
        ArgumentNullException.ThrowIfNull(record);
        // A legend value always wins. Field 24 must be present because its default of 0 would
        // otherwise map to input 0.
        if (legendPence is not null
            || record.Int(41, 0) == 0
            || !record.Common.ContainsKey(24))
        {
            return legendPence;
        }
        return Input((int)record.Int(24, 0)) == FiftyPenceInput ? 50 : null;
    }

    public LayoutElement? BoardElement(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Only a monitor record yields an element, and it shows video source 0.
        return record.Type != MonitorType
            ? null
            : new VideoScreenElement
            {
                Name = "Monitor",
                Source = 0,
                Fit = ImageFit.Fill,
                BezelThickness = 0,
                CornerRadius = 0,
            };
    }

    /// <summary>
    /// This board has no digits or reels, so these three return nothing and zero steps.
    /// </summary>
    public (int, int)? Digit(int number) => null;

    public int? ReelStopKey(int reel, int stop) => null;

    public int StepsPerStop(int stops) => 0;
}
