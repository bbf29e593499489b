namespace Sellaren.Layout;

/// <summary>The layers built from a band image - see <see cref="OpaqueBand.Build"/>.</summary>
public sealed record OpaqueBandLayers(int Width, int Height, byte[] Ink, byte[]? Glow);
