/*
 * Runs the updater executable under mono in a scratch program folder and checks what it leaves
 * there. Start plants a shell script named WBFSSync.exe that creates a file called started, so
 * that file shows the updater launched the program at the end. One case supplies an Update folder,
 * old files and an ini, then checks the copy, the removals, the kept skin and the merged ini. The
 * other case supplies nothing and expects the updater to keep running.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace WBFSSync.Tests
{
    /// <summary>
    /// The Updater, started in a program folder as the README starts it.
    /// </summary>
    public class UpdaterTests
    {
        /// <summary>
        /// updater.exe is looked up beside the test assembly.
        /// </summary>
        static readonly string Exe = Path.Combine(Path.GetDirectoryName(typeof(UpdaterTests).Assembly.Location), "updater.exe");

        static Process Start(string folder)
        {
            // The program it starts when done: here a script that leaves a mark.
            File.WriteAllText(Path.Combine(folder, "WBFSSync.exe"), "#!/bin/sh\ntouch started\n");
            // The script must be executable before the updater can start it; WaitForExit ensures
            // chmod has finished.
            Process.Start("chmod", "+x \"" + Path.Combine(folder, "WBFSSync.exe") + "\"").WaitForExit();
            // touch in the script works relative to its working directory, so the mark lands in
            // folder only if the program is started there.
            return Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\"") { WorkingDirectory = folder, UseShellExecute = false });
        }

        [Fact]
        public void UpdateCopiesCleansMigratesAndStartsTheProgram()
        {
            string dir = Images.Folder("updater");
            Directory.CreateDirectory(Path.Combine(dir, "Update", "1.0"));
            Directory.CreateDirectory(Path.Combine(dir, "Skin", "_Media"));
            Directory.CreateDirectory(Path.Combine(dir, "Skin", "AeroSeven"));
            File.WriteAllText(Path.Combine(dir, "Update", "1.0", "WBFSSync.Core.dll"), "new core");
            File.WriteAllText(Path.Combine(dir, "Update", "1.0", "notes.txt"), "new notes");
            File.WriteAllText(Path.Combine(dir, "DevConsole.exe"), "old");
            File.WriteAllLines(Path.Combine(dir, "wbfssync.ini"), new[] { "Operations.ExtractScrubbed = 1", "NoFormatDrives = \"C\"", "Last = 1" });

            using (Process p = Start(dir))
                Assert.True(p.WaitForExit(20000));

            Assert.Equal("new core", File.ReadAllText(Path.Combine(dir, "WBFSSync.Core.dll")));
            Assert.Equal("new notes", File.ReadAllText(Path.Combine(dir, "notes.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "DevConsole.exe")));
            Assert.False(Directory.Exists(Path.Combine(dir, "Skin", "_Media")));
            Assert.False(Directory.Exists(Path.Combine(dir, "Update", "1.0")));
            Assert.True(Directory.Exists(Path.Combine(dir, "Skin", "AeroSeven")));
            Assert.True(File.Exists(Path.Combine(dir, "started")));
            string[] ini = File.ReadAllLines(Path.Combine(dir, "wbfssync.ini"));
            // Each block lands after its anchor line, or at the end when the anchor is missing.
            Assert.Equal(14, ini.Length);
            Assert.Equal("Operations.AutoUpdateScrubs = 0", ini[1]);
            Assert.StartsWith("Operations.PartitionSelection = 0", ini[2]);
            Assert.Equal("NoFormatDrives = \"C\"", ini[5]);
            Assert.Equal("IgnoreDrives = \"AB\"", ini[11]);
            Assert.Equal("Last = 1", ini[12]);
            Assert.Equal("FormatWindowCancelText = \"\"", ini[13]);
        }

        [Fact]
        public void WithoutAnUpdateItStaysOpen()
        {
            string dir = Images.Folder("no-update");
            using (Process p = Start(dir))
            {
                // With no Update folder the updater is expected to be running still after three
                // seconds. It is then killed, and the program must not have been started.
                Assert.False(p.WaitForExit(3000));
                p.Kill();
            }
            Assert.False(File.Exists(Path.Combine(dir, "started")));
        }
    }
}
