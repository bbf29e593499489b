/*
 * Checks the arguments a restart carries and the move to a chosen data folder.
 * RelaunchArguments.For builds the list that NewLayoutArgument and OpenNote read back.
 * DataFolderChoice.PrepareFolder stamps a folder and records a pending copy that DataFolderCopy
 * completes at the next start. PortableMode decides which folders count as portable or stale.
 */
using Sellaren.Layout.Bundles;
using Sellaren.WinUI;
using Xunit;

namespace Sellaren.Tests.WinUI;

public class StartTests
{
    [Fact]
    public void RelaunchCarriesTheBundleKioskNewLayoutAndNote()
    {
        var launch = new NewLayoutLaunch(800, 1000, "blank");
        const string note = "Unpacked Club.zip:\nthree layouts, Club.sellaren chosen.";

        IReadOnlyList<string> args = RelaunchArguments.For(@"C:\Layouts\Club.sellaren", kiosk: true, launch, note);

        // The kiosk flag leads the list.
        Assert.Equal(RelaunchArguments.Kiosk, args[0]);
        Assert.Contains(@"C:\Layouts\Club.sellaren", args);
        Assert.Equal(launch, NewLayoutArgument.ReadFrom(args));
        // A note with a line break reads back unchanged.
        Assert.Equal(note, RelaunchArguments.OpenNote(args));
        // A note of only spaces is not carried.
        Assert.Null(RelaunchArguments.OpenNote(RelaunchArguments.For("a.sellaren", kiosk: false, openNote: "  ")));
    }

    [Fact]
    public void ChosenDataFolderIsStampedAndTakesItsCopyAtTheNextStart()
    {
        string root = Directory.CreateTempSubdirectory("sellaren-data-").FullName;
        try
        {
            string old = Path.Combine(root, "old");
            string chosen = Path.Combine(root, "chosen");
            Directory.CreateDirectory(Path.Combine(old, "logs"));
            Directory.CreateDirectory(Path.Combine(old, "CrashDumps"));
            File.WriteAllText(Path.Combine(old, "settings.json"), "{}");
            File.WriteAllText(Path.Combine(old, "logs", "open.log"), "line");
            File.WriteAllText(Path.Combine(old, "CrashDumps", "x.dmp"), "dump");

            // The chosen folder is marked as chosen and set to copy from the old one.
            DataFolderChoice.PrepareFolder(chosen, old, markChosen: true);

            // The account's own folder is not portable; an unmarked one handed in is.
            Assert.False(PortableMode.IsPortableFor(chosen, accountDataDir: null));
            Assert.True(PortableMode.IsPortableFor(old, accountDataDir: null));
            // A trailing separator does not stop the old folder from matching the account folder.
            Assert.False(PortableMode.IsPortableFor(old, accountDataDir: old + Path.DirectorySeparatorChar));
            Assert.True(DataFolderCopy.IsPending(chosen));

            // Two files, settings.json and the log, are copied while CrashDumps is left behind,
            // and the pending mark is then cleared.
            Assert.Equal(2, DataFolderCopy.CompleteIfPending(chosen));
            Assert.True(File.Exists(Path.Combine(chosen, "logs", "open.log")));
            Assert.False(Directory.Exists(Path.Combine(chosen, "CrashDumps")));
            Assert.False(DataFolderCopy.IsPending(chosen));

            // A folder that has gone is dropped unless it is the account's or the launcher's.
            string gone = Path.Combine(root, "gone");
            // A missing folder is stale when neither other folder matches it. Passing it as the
            // second folder keeps it, and an existing folder is not stale.
            Assert.True(PortableMode.IsStaleFor(gone, null, Path.Combine(root, "Data"), Directory.Exists));
            Assert.False(PortableMode.IsStaleFor(gone, gone, null, Directory.Exists));
            Assert.False(PortableMode.IsStaleFor(chosen, null, null, Directory.Exists));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
