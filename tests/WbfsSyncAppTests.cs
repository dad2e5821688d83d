/*
 * Tests the WPF-free parts of WbfsSync against the WbfsSync.Core and WBFSe3 libraries:
 * place-variable expansion, binary size text, drive captions, how Operation turns Step calls into
 * StepUpdated, StepCompleted and Completed events, and a game rename read back from disk. The
 * Images helper provides the fake drives, folders and ISOs the drive and rename tests need. The
 * operation tests share the Record helper, and the rename test uses ListGames to read a folder the
 * way the app lists it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace WBFSSync.Tests
{
    // Inside the namespace, so these win over the WBFSSync library's Operation and OperationType.
    using WBFSe3.IO;
    using WBFSe3.Wbfs;
    using WbfsSync.Core;
    using WbfsSync.Core.Operations;

    /// <summary>
    /// The parts of the WPF main program (WbfsSync) that run without WPF.
    /// </summary>
    public class WbfsSyncAppTests
    {
        [Fact]
        public void EnvVarsExpandOnlyTheirOwnPlaces()
        {
            // A %computer% prefix is dropped, leaving the real path after it; on its own, as in
            // the next line, the variable comes back lower-cased and without its trailing
            // backslash.
            Assert.Equal("E:\\Games", EnvVars.Expand("%computer%\\E:\\Games"));
            Assert.Equal("%computer%", EnvVars.Expand("%Computer%\\"));
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\a", EnvVars.Expand("%desktop%\\a"));
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            Assert.Equal(profile + "\\Links\\a", EnvVars.Expand("%favorites%\\a"));
            Assert.Equal(profile + "\\Downloads", EnvVars.Expand("%Downloads%"));
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Recent) + "\\", EnvVars.Expand("%recent%\\"));
            // %libraries% has no folder to map to, so it is kept as written, and a variable in the
            // middle of a path, as in C:\%x%, is not expanded.
            Assert.Equal("%libraries%\\", EnvVars.Expand("%libraries%\\"));
            Assert.Equal("C:\\%x%", EnvVars.Expand("C:\\%x%"));

            Assert.True(EnvVars.HasVar("%libraries%\\"));
            Assert.False(EnvVars.HasVar("%%"));
            Assert.False(EnvVars.HasVar("C:\\"));

            // Variable names match in any case; computer and favorites are virtual places, but
            // desktop maps to a real folder and is not.
            Assert.True(EnvVars.VirtualPlace("%COMPUTER%\\E:\\"));
            Assert.True(EnvVars.VirtualPlace("%favorites%"));
            Assert.False(EnvVars.VirtualPlace("%desktop%\\"));
            Assert.False(EnvVars.VirtualPlace("E:\\"));

            Assert.Equal("Recent Places", EnvVars.GetVarString("%Recent%"));
            // Known variables get a display name; unknown ones come back lower-cased.
            Assert.Equal("%other%", EnvVars.GetVarString("%OTHER%"));
        }

        [Fact]
        public void SizesUseBinaryUnits()
        {
            Assert.Equal("1023 bytes", Language.FormatSizeEbi(1023));
            Assert.Equal("1 KiB", Language.FormatSizeEbi(1024));
            // string.Format is used so the expected decimal separator follows the current culture,
            // as the formatter's does.
            Assert.Equal(string.Format("{0} KiB", 1.5), Language.FormatSizeEbi(1536));
            Assert.Equal("5 MiB", Language.FormatSizeEbi(5L << 20));
            // 4700000000 / 2^30 = 4.377..., shown rounded to two places.
            Assert.Equal(string.Format("{0} GiB", 4.38), Language.FormatSizeEbi(4700000000));
            // 2L << 40 is 2 TiB, yet the text stays in GiB, so GiB is the largest unit used.
            Assert.Equal("2048 GiB", Language.FormatSizeEbi(2L << 40));
        }

        [Fact]
        public void DriveCaptionsGiveLabelOrKindAndLetter()
        {
            Images.Drive('E');
            WbfsDevice dev;
            Assert.Equal(WbfsError.Ok, WbfsDevice.Format("E:\\", out dev));
            // A formatted WBFS device gets the generic caption, with the drive letter added.
            Assert.Equal("WBFS Drive (E:)", Language.GetDriveString(dev));

            Directory.CreateDirectory(Path.Combine(Images.Drives, "F"));
            // The text in F.label becomes the drive's label in the caption asserted below.
            File.WriteAllText(Path.Combine(Images.Drives, "F.label"), "GAMES");
            WbfsDriveInfo fat;
            Assert.Equal(WbfsError.Ok, WbfsDriveInfo.GetDrive("F:\\", out fat));
            Assert.Equal("GAMES (F:)", Language.GetDriveString(fat));
            fat.IsFatWbfs = true;
            Assert.Equal("GAMES (F:) FAT-WBFS", Language.GetDriveString(fat));
            // The flag and the label file are reset so later tests see drive F as it was.
            fat.IsFatWbfs = false;
            File.Delete(Path.Combine(Images.Drives, "F.label"));
        }

        /// <summary>
        /// Records the events of an operation as "event:element".
        /// </summary>
        static List<string> Record(Operation op)
        {
            // Each handler records the element index it is given; Completed passes -1.
            List<string> events = new List<string>();
            op.StepUpdated += (s, e, i) => events.Add("updated:" + i);
            op.StepCompleted += (s, e, i) => events.Add("completed:" + i);
            op.Completed += (s, e, i) => events.Add("done:" + i);
            return events;
        }

        [Fact]
        public void LoadStepsEndOneItemEachAndCompleteAtTheLast()
        {
            FolderOperation op = new FolderOperation("Load", OperationType.Load) { CurrentCount = 1, TotalCount = 2 };
            List<string> events = Record(op);
            ManualResetEvent done = new ManualResetEvent(false);
            // This handler is added after Record's, so the "done:-1" entry is already in the list
            // when the wait is released.
            op.Completed += (s, e, i) => done.Set();
            // With CurrentCount 1, each Step(1) ends an item: updated then completed, and the
            // second step finishes both items (TotalCount 2).
            Threads.LaunchOperation(op, o => { ((Operation)o).Step(1, WbfsError.None); ((Operation)o).Step(1, WbfsError.None); });

            // The operation runs on another thread, so the list is read only after Completed, with
            // a 5-second limit.
            Assert.True(done.WaitOne(5000));
            Assert.Equal(new[] { "updated:1", "completed:0", "updated:2", "completed:1", "done:-1" }, events);
        }

        [Fact]
        public void CopyStepsNotifyEveryNotifyStepUntilTheItemIsEnded()
        {
            // As FileOp.CopyFile: one unit a used sector, one more so only Step(-1) ends the item.
            Operation op = new Operation("Copy", OperationType.Copy) { TotalCount = 2, CurrentCount = 11, CurrentNotifyStep = 5 };
            List<string> events = Record(op);
            for (int i = 0; i < 10; i++)
                op.Step(1, WbfsError.None);
            // With CurrentNotifyStep 5, ten unit steps raise StepUpdated only twice, and Current
            // counts up to 10 without ending the item (CurrentCount 11).
            Assert.Equal(new[] { "updated:0", "updated:0" }, events);
            Assert.Equal(10, op.Current);

            // Step(-1) ends the item whatever Current is: Current goes back to 0 and Total goes to
            // 1, but Completed does not fire because one of two items is still open.
            op.Step(-1, WbfsError.Exists);
            Assert.Equal(new[] { "updated:0", "updated:0", "updated:1", "completed:0" }, events);
            Assert.Equal(0, op.Current);
            Assert.Equal(1, op.Total);

            // A notify step of 0 makes every unit step raise StepUpdated.
            op.CurrentNotifyStep = 0;
            op.Step(1, WbfsError.None);
            Assert.Equal("updated:1", events.Last());
        }

        [Fact]
        public void CancelDropsUnitStepsAndCompletesAtTheEndedItem()
        {
            // As FileOp.CopyAsync when Cancel comes before the first copy sets CurrentCount.
            Operation op = new Operation("Copy", OperationType.Copy) { TotalCount = 3 };
            List<string> events = Record(op);
            WbfsError last = WbfsError.None;
            double progress = double.NaN;
            // Added after Record, so it runs after the "updated" entry is stored; it starts as
            // NaN, so the assertion fails if StepUpdated never fires.
            op.StepUpdated += (s, e, i) => progress = op.Total + (double)op.Current / op.CurrentCount;
            op.Completed += (s, e, i) => last = e;
            op.Cancel();
            Assert.True(op.IsCanceled);

            // Once canceled, unit steps raise nothing.
            op.Step(1, WbfsError.None);
            Assert.Empty(events);

            // Ending an item after Cancel raises Completed with the given error even though only 1
            // of 3 items is done.
            op.Step(-1, WbfsError.Cancel);
            Assert.Equal(new[] { "updated:1", "completed:0", "done:-1" }, events);
            Assert.Equal(WbfsError.Cancel, last);
            // Total is 1 and the Current/CurrentCount term adds nothing, so progress reads exactly
            // 1.0.
            Assert.Equal(1.0, progress);
        }

        /// <summary>
        /// The games of a folder as FileOp lists them: the indexed ones, then the loaded rest.
        /// </summary>
        static string[] ListGames(string dir)
        {
            WbfsPath paths = new WbfsPath(dir);
            // Indexed games come first; then each slot with a file entry is loaded, and only those
            // that load Ok are added.
            List<string> names = WbfsSearch.GetIndexed(paths).Select(g => g.Name).ToList();
            for (int i = 0; i < paths.Count; i++)
            {
                WbfsFileInfo info;
                if (paths.Files[i] != null && WbfsLoader.LoadFile(paths, paths[i], out info) == WbfsError.Ok)
                    names.Add(info.Name);
            }
            return names.ToArray();
        }

        [Fact]
        public void RenameWritesTheTitleAndTheReloadShowsIt()
        {
            WbfsLoader.LoadBuiltIn();
            string dir = Images.Folder("rename");
            string iso = Images.Iso(dir, "RABC01", "Old Title");
            // The new ISO is listed once, under its original title.
            Assert.Equal(new[] { "Old Title" }, ListGames(dir));

            // MainWindow.Rename: same code, new title, then the list reloads.
            WbfsFileInfo game = WbfsSearch.GetIndexed(new WbfsPath(dir)).Single();
            // Keeping the code and passing only a new title is a rename.
            Assert.Equal(WbfsError.Ok, game.ChangeHeader(game.Code, "New Title"));
            Assert.Equal(new[] { "New Title" }, ListGames(dir));

            WbfsFileInfo fresh;
            // Loading the file again from a new WbfsPath shows the title was written to the ISO
            // and the code was kept.
            Assert.Equal(WbfsError.Ok, WbfsLoader.LoadFile(new WbfsPath(dir), iso, out fresh));
            Assert.Equal("RABC01", fresh.Code);
            Assert.Equal("New Title", fresh.Name);
        }
    }
}
