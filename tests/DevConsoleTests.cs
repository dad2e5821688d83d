using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WBFSSync.Tests
{
    /// <summary>
    /// DevConsole's commands, typed at its prompt (the program runs under Mono, as started from
    /// the README; the tests run inside xvfb-run and with the stand-in preloaded).
    /// </summary>
    public class DevConsoleTests
    {
        static readonly string Exe = Path.Combine(Path.GetDirectoryName(typeof(DevConsole.FormUpdateCreator).Assembly.Location), "DevConsole.exe");

        /// <summary>
        /// Runs DevConsole in a folder, typing the given lines at its prompt.
        /// </summary>
        static string Run(string folder, string lines, string args = "")
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process p = Process.Start(start))
            {
                p.StandardInput.Write(lines + "\nexit\n");
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// A folder with a formatted E: holding two games.
        /// </summary>
        static string TwoGames(string name)
        {
            string dir = Images.Folder(name);
            Images.Drive('E');
            Images.Iso(dir, "RABC01", "First Game");
            Images.Iso(dir, "RXYZ02", "Second Game", true);
            string output = Run(dir, "format E\nadd E RABC01.iso\nadd E RXYZ02.iso");
            Assert.Equal(3, output.Split(new[] { "SUCCEEDED" }, StringSplitOptions.None).Length - 1);
            return dir;
        }

        [Fact]
        public void PromptRunsHelpExitUnknownAndStartupCommand()
        {
            string dir = Images.Folder("prompt");
            Images.Drive('E');
            string output = Run(dir, "help\nfoo\nlistgames E", "format E");
            Assert.Contains(">format E", output);
            Assert.Contains("SUCCEEDED", output);
            Assert.Contains("Command list:\nhelp\nexit\nlistgames", output);
            Assert.Contains("Unknown command", output);
            Assert.Contains("0 Games", output);
            Assert.DoesNotContain("verify", output);
        }

        [Fact]
        public void FormatAddAndListGames()
        {
            string dir = TwoGames("list");
            string output = Run(dir, "listgames E\nlistgames E list.txt\nlistgames " + Path.Combine(Images.Drives, "E.img"));
            string table = File.ReadAllText(Path.Combine(dir, "list.txt"));
            Assert.StartsWith("2 Games", table);
            Assert.Contains("RABC01 - First Game                       -     6,291,456   ", table);
            Assert.Contains("RXYZ02 - Second Game                      -     6,291,456 DL", table);
            Assert.Equal(3, output.Split(new[] { table }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void ExtractRenameAndDelete()
        {
            string dir = TwoGames("extract");
            Run(dir, "extract E RABC01 out\nextract E RABC01 out -s");
            Images.SameSectors(Path.Combine(dir, "RABC01.iso"), Path.Combine(dir, "out.iso"), Images.Used(false, false));
            Assert.Equal(0, WBFSSync.ScrubDisc.IsScrubDisc(Path.Combine(dir, "out.syncscrub")));

            string output = Run(dir, "rename E RABC01 NEWCOD \"New long title\"\nlistgames E\ndelete E NEWCOD\nlistgames E");
            Assert.Contains("NEWCOD - New long title", output);
            Assert.Contains("1 Games", output);
            Assert.DoesNotContain("RABC01 -", output);
        }

        [Fact]
        public void ScrubCommands()
        {
            string dir = TwoGames("scrubs");
            Images.Ciso(Path.Combine(dir, "RABC01.iso"), Images.Used(false, true));
            string output = Run(dir, "scrub RABC01.iso s0 -ps0\nscrub RABC01.iso s1 -ps1\nscrub RABC01.iso s2 -ps2\n"
                + "unscrub s2.syncscrub back\nupdatescrub s0.syncscrub\ndelete E RABC01\nadd E s0.syncscrub\nlistgames E\n"
                + "unciso RABC01.ciso g\nunciso RABC01.ciso g -s");
            Assert.Equal(9, output.Split(new[] { "SUCCEEDED" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("RABC01 - First Game", output);
            Assert.True(new FileInfo(Path.Combine(dir, "s0.syncscrub")).Length < new FileInfo(Path.Combine(dir, "s2.syncscrub")).Length);
            Images.SameSectors(Path.Combine(dir, "RABC01.iso"), Path.Combine(dir, "back.iso"), Images.Used(false, true));
            Images.SameSectors(Path.Combine(dir, "RABC01.iso"), Path.Combine(dir, "g.iso"), Images.Used(false, true));
            Assert.Equal(0, WBFSSync.ScrubDisc.IsScrubDisc(Path.Combine(dir, "g.syncscrub")));
        }

        [Fact]
        public void HarmlessMistakes()
        {
            string dir = TwoGames("mistakes");
            string output = Run(dir, "add E missing.iso\nextract E NOCODE out\nrename E RABC01\nscrub RABC01.iso s -ps0\nunscrub RABC01.iso bad");
            Assert.Contains("File not found", output);
            Assert.Contains("Disc not found!", output);
            Assert.Contains("usage: rename sourcedrive gamecode newcode newname", output);
            Assert.Contains("SyncScrub identification code is incorrect", output);
            Assert.False(File.Exists(Path.Combine(dir, "out.iso")));
            Assert.False(File.Exists(Path.Combine(dir, "bad.iso")));
        }

        [Fact]
        public void DumpAndVerifyInATerminal()
        {
            string dir = TwoGames("dump");
            string output = Run(dir, "verify E", "-dev");
            Assert.Contains("Disc 'RABC01 - First Game' in slot 0", output);
            Assert.Contains("Done. No problems found.", output);

            string home = Images.Folder("home");
            // dump draws in a terminal and waits for a key, so it runs in one (script's pty).
            ProcessStartInfo start = new ProcessStartInfo("script", "-qefc \"stty cols 100 rows 40; mono '" + Exe + "' -dev\" /dev/null")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["HOME"] = home;
            using (Process p = Process.Start(start))
            {
                // The frame is redrawn for every sector, so the output is drained meanwhile.
                p.StandardOutput.ReadToEndAsync();
                Thread.Sleep(2000);
                p.StandardInput.Write("dump E\n");
                p.StandardInput.Flush();
                string dump = Path.Combine(home, "Desktop", "Dump");
                for (int i = 0; i < 100 && !File.Exists(Path.Combine(dump, "Log.txt")); i++)
                    Thread.Sleep(100);
                Thread.Sleep(500);
                p.Kill();
                Assert.Equal(2L << 20, new FileInfo(Path.Combine(dump, "wbfssec0.dump")).Length);
                Assert.Contains("Found possible disc head 'RXYZ02 - Second Game'", File.ReadAllText(Path.Combine(dump, "Log.txt")));
            }

            // Mark the first sector of the first disc free, as a damaged partition might.
            using (FileStream fs = new FileStream(Path.Combine(Images.Drives, "E.img"), FileMode.Open))
            {
                fs.Position = (((2 << 20) - 1024 / 8) >> 9 << 9) + 3;
                int bits = fs.ReadByte();
                fs.Position--;
                fs.WriteByte((byte)(bits | 1));
            }
            output = Run(dir, "verify E", "-dev");
            Assert.Contains("Disc 'RABC01': sector 1 is marked free", output);
            Assert.Contains("Done. 1 problems found.", output);
        }

        [Fact]
        public void MakeReleaseWritesTheUpdate()
        {
            string project = Images.Folder("project");
            string work = Path.Combine(project, "bin", "Release", "net48");
            Directory.CreateDirectory(work);
            Directory.CreateDirectory(Path.Combine(project, "Language"));
            Directory.CreateDirectory(Path.Combine(project, "Skin", "AeroSeven"));
            Directory.CreateDirectory(Path.Combine(project, "Skin", "_Media"));
            Directory.CreateDirectory(Path.Combine(project, "UPDATE"));
            File.WriteAllText(Path.Combine(project, "Language", "English.inf"), "lang");
            File.WriteAllText(Path.Combine(project, "Skin", "AeroSeven", "skin.png"), "png");
            File.WriteAllText(Path.Combine(project, "changelog.txt"), "first");
            File.WriteAllText(Path.Combine(project, "license.txt"), "license");
            File.Copy(typeof(WBFSDevice).Assembly.Location, Path.Combine(project, "bin", "WBFSSync.Core.dll"));
            File.WriteAllText(Path.Combine(work, "modules.txt"), "bin/WBFSSync.Core.dll\n");

            // The dialog is closed with its Ok button once it shows, as a user would.
            System.Windows.Forms.Timer ok = new System.Windows.Forms.Timer { Interval = 200 };
            ok.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms)
                    if (f is DevConsole.FormUpdateCreator)
                    {
                        ok.Stop();
                        ((Button)f.AcceptButton).PerformClick();
                        return;
                    }
            };
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = work;
            try
            {
                ok.Start();
                typeof(DevConsole.FormUpdateCreator).Assembly.GetType("DevConsole.UpdateCreator")
                    .GetMethod("UpdateCommand").Invoke(null, new object[] { new[] { "makerelease", "1.2" } });
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }

            string[] inf = File.ReadAllLines(Path.Combine(project, "UPDATE", "UPDATE.inf"));
            byte[] md5 = System.Security.Cryptography.MD5.Create().ComputeHash(File.ReadAllBytes(Path.Combine(project, "bin", "WBFSSync.Core.dll")));
            Assert.Equal("VERSION:1.2", inf[0]);
            Assert.Equal("COREFILE:UPDATE\\1.2\\WBFSSync.Core.dll|" + new FileInfo(Path.Combine(project, "bin", "WBFSSync.Core.dll")).Length + "|"
                + typeof(WBFSDevice).Assembly.GetName().Version + "|" + BitConverter.ToString(md5).Replace("-", ""), inf[1]);
            Assert.Equal("LANGUAGE:Language\\English.inf|4", inf[2]);
            Assert.Equal("SKIN:Skin\\AeroSeven|1", inf[3]);
            Assert.Equal(":skin.png|3", inf[4]);
            Assert.Equal(5, inf.Length);
            Assert.True(File.Exists(Path.Combine(project, "UPDATE", "1.2", "WBFSSync.Core.dll")));
            Assert.True(File.Exists(Path.Combine(project, "Releases", "1.2", "Skin", "AeroSeven", "skin.png")));
            Assert.True(File.Exists(Path.Combine(project, "Releases", "1.2", "license.txt")));
        }
    }
}
