/*
 * Tests the arcade launch path. `ArcadeSelector.Expand` fills three cells from two candidates
 * using a seeded random, and `ArcadeGrid` plans side-by-side cells and fits uniform windows to
 * each pick's aspect. `ArcadeChildArguments.For` turns each pick into a child process's argument
 * list, which `LaunchArguments.Parse` must read back with the same window and options.
 */
using Sellaren.Layout.Arcade;
using Sellaren.WinUI;
using Xunit;

namespace Sellaren.Tests.Services;

public class ArcadeLaunchTests
{
    [Fact]
    public void EachPickedMachineIsHandedItsCellAndTheLaunchChoices()
    {
        // The fixed seed 7 makes the pick from the two candidates repeatable.
        var picked = ArcadeSelector.Expand(
            [new ArcadeCandidate(@"C:\Layouts\Club.sellaren", "Club", "club", 0.75, PhotoSkinId: "photo"),
             new ArcadeCandidate(@"C:\Layouts\Reels.sellaren", "Reels", "reels", 0.75)],
            cells: 3, new Random(7));
        // A 2400 by 1000 area split into 3 columns and 1 row, anchored left.
        var cells = ArcadeGrid.PlanCells(0, 0, 2400, 1000, 3, 1, ArcadeAnchor.Left, 1.0);
        var windows = ArcadeGrid.FitUniformWindows(cells, picked.Select(m => m.CanvasAspect).ToList(), 1.0);
        var options = new ArcadeLaunchOptions(StartGeorge: true, Sound: false, IncludeStats: true, Transparent: false, ForcePhotoSkin: true);

        var requests = picked.Select((m, i) => ArcadeChildArguments.For(m, windows[i], options)).ToList();

        Assert.Equal(3, requests.Count);
        for (int i = 0; i < requests.Count; i++)
        {
            // The bundle path is always the first argument.
            Assert.Equal(picked[i].BundlePath, requests[i][0]);
            var request = LaunchArguments.Parse(requests[i]);
            Assert.Equal(windows[i], request.Window);
            // `StartGeorge` comes back as `Autoplay`.
            Assert.True(request.Autoplay);
            Assert.False(request.Sound);
            Assert.True(request.Stats);
            Assert.False(request.Transparent);
            // The skin equals the pick's own photo skin id, which the "Reels" candidate leaves
            // unset.
            Assert.Equal(picked[i].PhotoSkinId, request.Skin);
        }
        // The cells sit side by side from the left edge without overlapping.
        Assert.True(windows[0].X + windows[0].Width <= windows[1].X);
    }
}
