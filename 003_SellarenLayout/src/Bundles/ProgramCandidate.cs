namespace Sellaren.Layout.Bundles;

/// <summary>A layout and how the file identified it as that board's.</summary>
/// <remarks>
/// Content recognition takes claims in a fixed order – known programs first, then content
/// claims – so the provenance is nothing the caller could recover from its own call site.
/// </remarks>
public sealed record ProgramCandidate(IProgramLayouts Board, IdentifiedBy By);
