using System.Collections.Generic;

namespace Sellaren.Layout.Bundles;

/// <summary>What the shell tells the new-layout flow — one request per page visit that
/// creates.</summary>
public sealed record NewLayoutRequest(string? Id, string? Name, double CanvasWidth, double CanvasHeight, string? StartId);

/// <summary>The canvas presets and starting points the new-layout modal offers.</summary>
public sealed record NewLayoutChoices(IReadOnlyList<CanvasPreset> Presets, IReadOnlyList<NewLayoutStart> Starts);

/// <summary>A new-layout launch read from the command line: canvas size and starting point.</summary>
public sealed record NewLayoutLaunch(int Width, int Height, string Start);

/// <summary>One starting point a new layout can be created from.</summary>
public sealed record NewLayoutStart(string Id, string Label);
