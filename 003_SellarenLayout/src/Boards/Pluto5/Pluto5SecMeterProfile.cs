namespace Sellaren.Layout.Boards.Pluto5;

/// <summary>One meter's name and its value at reset.</summary>
public sealed record Pluto5SecMeterProfile(string Label, long Value);
