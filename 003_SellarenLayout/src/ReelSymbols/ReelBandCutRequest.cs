namespace Sellaren.Layout.ReelSymbols;

/// <summary>The request to cut one band picture into the stops of one reel.</summary>
public sealed record ReelBandCutRequest(
    byte[] Picture,
    bool Horizontal,
    int BandStart,
    ReelBandCutMode Mode,
    bool ReplaceFitted,
    int Stops,
    string NameStem,
    Func<byte[], string, string> AddAsset);
