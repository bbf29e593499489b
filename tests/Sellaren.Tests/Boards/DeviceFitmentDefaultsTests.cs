using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Mpu4;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Xunit;

namespace Sellaren.Tests.Boards;

/// <summary>The Devices dialog over each board's catalogue: what it opens with is a fitment its own catalogue takes.</summary>
public class DeviceFitmentDefaultsTests
{
    [Fact]
    public void EveryBoardsDefaultFitmentPassesItsCataloguesCheckAndLoadsBack()
    {
        foreach (var board in DeviceCatalogues.Boards)
        {
            // As ShowDevicesAsync opens it on a layout that stores no fitment, and as Done keeps it.
            var manifest = new LayoutManifest { Id = "L1", Name = "Test", Board = board };
            var editor = new FitmentEditor(DeviceCatalogues.For(board)!, manifest, null);
            Assert.True(editor.Validate().Count == 0, board + ": " + string.Join("; ", editor.Validate().Select(i => $"{i.DeviceId}: {i.Message}")));
            Assert.NotNull(DeviceCatalogues.Resolve(manifest with { DevicesForJson = [.. editor.Devices] }, null));
        }

        // A five-reel MPU4 profile's fitment: its five reels and its one coin mech.
        var fitment = Mpu4DeviceCatalogue.Instance.DefaultFitment(new Mpu4Profile { ProgramRomSha1 = "00", Reels = 5, CoinMech = "parallel" });
        Assert.Empty(fitment.Validate(Mpu4DeviceCatalogue.Instance));
        Assert.Equal(5, fitment.Devices.Count(d => d.Kind == DeviceKind.Reel));
        Assert.Single(fitment.Devices, d => d.Kind == DeviceKind.CoinMech);
    }
}
