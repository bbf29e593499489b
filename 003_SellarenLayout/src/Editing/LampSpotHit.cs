namespace Sellaren.Layout.Editing;

/// <summary>Which spot of a lamp a point lands on, and where on it.</summary>
/// <param name="Line">The spot, by its position in the list that was hit-tested.</param>
/// <param name="Part">Which part of the spot the point is on.</param>
public readonly record struct LampSpotHit(int Line, LampSpotPart Part);
