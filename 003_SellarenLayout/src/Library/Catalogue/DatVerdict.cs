namespace Sellaren.Layout.Library.Catalogue;

/// <summary>What a file's ROMs come to in the ROM catalogue. The readers name the verdicts in their own words,
/// and each name stands for one of these.</summary>
public enum DatVerdict
{
    /// <summary>ROMs were read, and none is catalogued.</summary>
    NoMatch,
    /// <summary>There were no ROMs to read.</summary>
    NoRomFiles,
    /// <summary>Every ROM is catalogued, and all in one set.</summary>
    Exact,
    /// <summary>One set holds most of the ROMs.</summary>
    Majority,
    /// <summary>Every catalogued ROM is in one set; some ROMs are not catalogued.</summary>
    Covered,
    /// <summary>The ROMs match several sets, none of them most.</summary>
    Split,
    Whole = Exact,
    Unanimous = Exact,
    Matches = Exact,
    Single = Majority,
    Partial = Majority,
    AgreePartial = Covered,
    Coverage = Covered,
    Conflicting = Split,
    Ambiguous = Split,
    Multi = Split,
    NoRoms = NoRomFiles,
    Unverified = NoMatch,
}
