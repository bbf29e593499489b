namespace Sellaren.Layout.Library.Query;

/// <summary>One chip in a facet's box: a distinct value with how many cards carry it and
/// whether it is chosen.</summary>
public sealed record FacetValue(string Key, string Label, int Count, bool Selected);
