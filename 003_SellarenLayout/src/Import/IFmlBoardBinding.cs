using Sellaren.Core.Money;

namespace Sellaren.Layout.Import;

/// <summary>Everything the board this layout runs on supplies and the FML does not.</summary>
public interface IFmlBoardBinding
{
    /// <summary>
    /// One shared empty dictionary backs the default ExtraSpecific, so boards that supply none do
    /// not allocate one per read.
    /// </summary>
    private static readonly IReadOnlyDictionary<(int, int), int> NoExtraSpecific = new Dictionary<(int, int), int>();

    /// <summary>The key naming the board this binding serves.</summary>
    string BoardKey { get; }

    /// <summary>The binding for a lamp by its number.</summary>
    LampBinding Lamp(int number);

    /// <summary>A button bound to the board's input and coin value.</summary>
    ButtonElement BindButton(ButtonElement button, int? input, int? coinPence);

    /// <summary>Where a digit cell reads its value, or <c>null</c> for one the board does not drive.</summary>
    (int, int)? Digit(int number);

    /// <summary>The symbol key a reel's stop shows, or <c>null</c>.</summary>
    int? ReelStopKey(int reel, int stop);

    /// <summary>The steps a reel turns for the given number of stops.</summary>
    int StepsPerStop(int stops);

    /// <summary>The binding for an LED, or <c>null</c> when the board has none for it.</summary>
    LampBinding? Led(int number) => null;

    /// <summary>The coin value a record's button stands for; by default the legend's.</summary>
    int? CoinPence(FmlRecord record, int? legendPence) => legendPence;

    /// <summary>A record's button bound to the board; by default as any other button.</summary>
    ButtonElement BindButton(FmlRecord record, ButtonElement button, int? input, int? coinPence) => BindButton(button, input, coinPence);

    /// <summary>The input that starts a game, or <c>null</c>.</summary>
    int? StartInput => null;

    /// <summary>The coins the board takes, or <c>null</c>.</summary>
    IReadOnlyList<CoinDenomination>? TakenCoins => null;

    /// <summary>Extra 32-bit common values the board supplies.</summary>
    IReadOnlyCollection<int> ExtraCommonU32 => [];

    /// <summary>Extra 8-bit common values the board supplies.</summary>
    IReadOnlyCollection<int> ExtraCommonU8 => [];

    /// <summary>Extra specific values the board supplies.</summary>
    IReadOnlyDictionary<(int, int), int> ExtraSpecific => NoExtraSpecific;

    /// <summary>An element the board draws in place of a record, or <c>null</c>.</summary>
    LayoutElement? BoardElement(FmlRecord record) => null;

    /// <summary>Whether lamps are drawn as digits.</summary>
    bool LampDigits => false;

    /// <summary>Board-specific seam for boards whose reel turn depends on a layout's reel record.</summary>
    int StepsPerStop(FmlRecord record, int stops) => StepsPerStop(stops);

    /// <summary>The steps one stop of a record's reel turns.</summary>
    int ReelTurn(FmlRecord record) => StepsPerStop(record, 1);

    /// <summary>Board-specific origin before <see cref="StepsPerStop(int)"/> is applied.</summary>
    int ReelOffset(FmlRecord record, bool reversed) => FmlReelOffset.Of(record, reversed, -1);

    /// <summary>The term the element draw adds to the element base.</summary>
    int ReelDrawTerm(FmlRecord record) => ReelOffset(record, false) - FmlReelOffset.Band(record);

    /// <summary>Which way this board fills a <c>REEL</c> position.</summary>
    bool ReelPositionsRunBackwards => false;

    /// <summary>The shift applied to reversed reels.</summary>
    int SelriDorReelShift => 0;
}
