namespace Sellaren.Core.Chips.CcTalk;

/// <summary>The model of a ccTalk payout hopper; profiles name it as written here.</summary>
public enum CcTalkHopperType
{
    LargePayout,
    Strobe,
    Gx12,
    Vcoin,
    Sch2,
    Sch3,
    Sch5,
}
