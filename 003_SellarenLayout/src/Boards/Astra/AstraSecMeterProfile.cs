namespace Sellaren.Layout.Boards.Astra;

/// <summary>One entry of a profile's <c>sec-meters</c>.</summary>
public sealed record AstraSecMeterProfile(string Label, uint Value);
