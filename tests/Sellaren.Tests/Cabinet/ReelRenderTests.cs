using System.Security.Cryptography;
using Sellaren.Cabinet;
using Sellaren.Cabinet.Render;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Sellaren.Tests.Cabinet;

/// <summary>A frame of an MPU4 cabinet with two three-symbol reels drawn through CabinetRender.</summary>
public sealed class ReelRenderTests : IDisposable
{
    /// <summary>The fill of a symbol placeholder's disc.</summary>
    private static readonly Rgba32 Placeholder = new(42, 36, 26);

    private readonly string _dir = Directory.CreateTempSubdirectory("sellaren-reels").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void AVerticalReelStacksItsSymbolsAndAHorizontalOneLaysThemSideBySide()
    {
        var program = Enumerable.Range(0, 0x10000).Select(i => (byte)(i * 7)).ToArray();
        var manifest = new LayoutManifest
        {
            Board = "mpu4", Name = "Reels", CanvasWidth = 200, CanvasHeight = 100, BackgroundColour = "#FF00FF00",
            Elements =
            [
                new ReelElement { Id = "tall", ReelIndex = 0, X = 10, Y = 5, Width = 30, Height = 90, SymbolsInView = 3 },
                new ReelElement { Id = "wide", ReelIndex = 1, X = 60, Y = 35, Width = 90, Height = 30, SymbolsInView = 3, Orientation = ReelOrientation.Horizontal },
            ],
        };
        var written = new LayoutBundle(manifest, roms: new() { ["game.bin"] = program })
        {
            ProfileJson = $$"""{"mpu4": {"programRomSha1": "{{Convert.ToHexString(SHA1.HashData(program))}}"} }""",
        };
        var path = Path.Combine(_dir, "reels.sellaren");
        LayoutBundleWriter.WriteFile(written, path);
        var bundle = LayoutBundleReader.ReadFile(path);
        var set = BoardSets.Load(bundle);
        var platform = CabinetPlatforms.For(set);
        var boot = platform.Boot(set, null, 48_000);
        var session = new CabinetSession(boot.Board, platform.Wire(set, boot.Board));

        using var render = new CabinetRender(bundle, platform, session.Wiring, new RenderOptions());
        using var image = render.Draw(session.BuildFrame());

        // Each 30 px cell holds a disc about its centre; a point 10 px left of (or above) each
        // centre lies on the disc, clear of its label.
        foreach (var y in new[] { 20, 50, 80 }) Assert.Equal(Placeholder, image[15, y]);
        foreach (var x in new[] { 75, 105, 135 }) Assert.Equal(Placeholder, image[x, 40]);
    }
}
