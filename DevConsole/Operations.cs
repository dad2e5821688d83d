/*
 * Runs the console's commands (list, add, extract, scrub, unscrub, updatescrub, unciso, delete,
 * rename, format), each taking the full argument array with the command name at index 0 and a
 * drive letter or file paths after it. A command checks the argument count and prints usage if it
 * is wrong, opens a WBFSDevice or ScrubDisc, calls the library, closes what it opened, and prints
 * SUCCEEDED or ERROR with text from FormatErrorCode. Library calls return 0 on success and a
 * negative code on failure. During long calls the command sets FileIn and FileOut, calls
 * StartTimer, passes the new Progress object to the library, and calls StopTimer afterwards.
 * Between those two calls a timer redraws the console once a second.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;
using WBFSSync;
using System.Threading;
using System.Timers;

namespace DevConsole
{
    /// <summary>
    /// Holds its state in static fields, so only one command with a progress display can run at a
    /// time; a second StartTimer would replace the shared Timer and Progress.
    /// </summary>
    static class Operations
    {
        /// <summary>
        /// Created by StartTimer and set to null by StopTimer. StopTimer dereferences it, so it
        /// must only be called after StartTimer.
        /// </summary>
        public static System.Timers.Timer Timer = null;
        public static Thread Thread = null;

        /// <summary>
        /// FileIn and FileOut are labels shown by PrintToConsole. Each command sets them before
        /// StartTimer, and they are never reset, so a later command sees the previous values until
        /// it overwrites them.
        /// </summary>
        public static string FileIn = String.Empty;
        public static string FileOut = String.Empty;

        /// <summary>
        /// Replaced by a new instance on every StartTimer call and handed to the library call that
        /// follows. PrintToConsole reads its Ratio, so it must be non-null whenever the timer is
        /// running.
        /// </summary>
        public static ProgressIndicator Progress = null;
        
        /// <summary>
        /// Filled lazily on the first FormatErrorCode call and never cleared afterwards.
        /// </summary>
        private static Dictionary<int, string> ErrorCodes = new Dictionary<int, string>();

        /// <summary>
        /// Elapsed handler for the System.Timers.Timer, so it runs on a thread-pool thread while
        /// the command's own thread is blocked in the library call. Each tick wipes the console and
        /// redraws three lines.
        /// </summary>
        public static void PrintToConsole(object sender, EventArgs e)
        {
            Console.Clear();
            // P02 formats the ratio as a percentage with two decimals: a Ratio of 0.4567 shows as
            // 45.67 percent, with symbol placement depending on the current culture.
            Console.WriteLine(String.Format("{0}\n{1}\n{2}", FileIn, FileOut, Progress.Ratio.ToString("P02")));
        }

        /// <summary>
        /// Maps a library return code to readable text. Known codes return their stored message
        /// unchanged. Any other value, including 0, returns its decimal form, so -42 yields "-42".
        /// </summary>
        public static string FormatErrorCode(int error)
        {
            // A Count of zero marks the table as not yet built, so the additions below run only on
            // the first call. Running them again would throw, because Dictionary.Add rejects a
            // duplicate key.
            if (ErrorCodes.Count == 0)
            {
                // Codes fall into three ranges: -1 to -16, -1001 to -1017 and -2001 to -2006. Some
                // texts repeat across ranges, such as "Fail" at -1, -1001 and -2005, so the
                // number, not the text, identifies the failure.
                ErrorCodes.Add(-1, "Fail");
                // -2, "Operation aborted"
                ErrorCodes.Add(-2, "Operation aborted");

                // -3, "Incorrect identification code for the partition(Magic) {1}"
                ErrorCodes.Add(-3, "Incorrect identification code for the partition(Magic) {1}");
                // -4, "Saved sector size mismatch from partition info '{1}'"
                ErrorCodes.Add(-4, "Saved sector size mismatch from partition info '{1}'");
                // -5, "Saved total sectors count mismatch from partition info '{1}'"
                ErrorCodes.Add(-5, "Saved total sectors count mismatch from partition info '{1}'");

                // -6, "Access denied"
                ErrorCodes.Add(-6, "Access denied");
                // -7, "There is no suficient blocks to continue the operation"
                ErrorCodes.Add(-7, "There is no suficient blocks to continue the operation");
                // -8, "The disc is not a valid Wii disc"
                ErrorCodes.Add(-8, "The disc is not a valid Wii disc");
                // -9, "Disc not found"
                ErrorCodes.Add(-9, "Disc not found");
                // -10, "A disc with the same name or code already exists"
                ErrorCodes.Add(-10, "A disc with the same name or code already exists");
                // -11, "Critical error"
                ErrorCodes.Add(-11, "Critical error");
                // -12, "Windows native error"
                ErrorCodes.Add(-12, "Windows native error");
                // -13, "Invalid argument"
                ErrorCodes.Add(-13, "Invalid argument");
                // -14, "The disc's name is too large and will be trimmed"
                ErrorCodes.Add(-14, "The disc's name is too large and will be trimmed");
                // -15, "The disc's code is too large and will be trimmed"
                ErrorCodes.Add(-15, "The disc's code is too large and will be trimmed");
                // -16, "The disc's code is too small and will be filled with '0'"
                ErrorCodes.Add(-16, "The disc's code is too small and will be filled with '0'");

                // -1001, "Fail"
                ErrorCodes.Add(-1001, "Fail");
                // -1002, "An assynchronous operation is already running"
                ErrorCodes.Add(-1002, "An assynchronous operation is already running");
                // -1003, "Invalid handle"
                ErrorCodes.Add(-1003, "Invalid handle");
                // -1004, "The handle has been closed"
                ErrorCodes.Add(-1004, "The handle has been closed");
                // -1005, "Invalid argument '{1}'"
                ErrorCodes.Add(-1005, "Invalid argument '{1}'");
                // -1006, "The context is closed and can't be used"
                ErrorCodes.Add(-1006, "The context is closed and can't be used");
                // -1007, "The handle is in use by another context"
                ErrorCodes.Add(-1007, "The handle is in use by another context");
                // -1008, "The context already locked this handle"
                ErrorCodes.Add(-1008, "The context already locked this handle");
                // -1009, "The context didn't lock the handle"
                ErrorCodes.Add(-1009, "The context didn't lock the handle");
                // -1010, "Windows native error  '{1}'"
                ErrorCodes.Add(-1010, "Windows native error  '{1}'");
                // -1011, "Access denied"
                ErrorCodes.Add(-1011, "Access denied");
                // -1012, "Error during Seek operation"
                ErrorCodes.Add(-1012, "Error during Seek operation");
                // -1013, "Error during Read operation"
                ErrorCodes.Add(-1013, "Error during Read operation");
                // -1014, "Error during Write operation"
                ErrorCodes.Add(-1014, "Error during Write operation");
                // -1015, "Error during Set EOF operation"
                ErrorCodes.Add(-1015, "Error during Set EOF operation");
                // -1016, "Error during Handle closing"
                ErrorCodes.Add(-1016, "Error during Handle closing");
                // -1017, "Error, the handle is still open"
                ErrorCodes.Add(-1017, "Error, the handle is still open");

                ErrorCodes.Add(-2001, "SyncScrub identification code is incorrect");
                // -2002, "Version not supported by the application"
                ErrorCodes.Add(-2002, "Version not supported by the application");
                // -2003, "Inconsistent data found in the disc"
                ErrorCodes.Add(-2003, "Inconsistent data found in the disc");
                // -2004, "Invalid argument"
                ErrorCodes.Add(-2004, "Invalid argument");
                // -2005, "Fail"
                ErrorCodes.Add(-2005, "Fail");
                // -2006, "Operation aborted"
                ErrorCodes.Add(-2006, "Operation aborted");
            }

            // Lookup before indexing avoids a KeyNotFoundException for codes outside the table.
            if (ErrorCodes.ContainsKey(error))
                return ErrorCodes[error];
            else
                return error.ToString();

        }

        /// <summary>
        /// Must run before the library call that receives Progress, because it creates that object.
        /// The first tick fires one second after Start, so operations shorter than that never draw
        /// progress.
        /// </summary>
        public static void StartTimer()
        {
            Progress = new ProgressIndicator();
            Timer = new System.Timers.Timer();
            // A new handler is attached to a new Timer each time, so handlers do not pile up
            // across commands.
            Timer.Elapsed += new ElapsedEventHandler(PrintToConsole);
            Timer.Interval = 1000;
            Timer.Start();
        }
        /// <summary>
        /// Clears the screen so the last progress frame does not remain above the result line
        /// printed next. It sets Timer to null but leaves Progress, FileIn and FileOut as they are.
        /// </summary>
        public static void StopTimer()
        {
            Console.Clear();
            Timer.Stop();
            Timer = null;
        }
        
        /// <summary>
        /// Prints a table of all discs on a WBFS drive and optionally saves it. Expects args[1] as
        /// the drive and an optional args[2] as the output file path.
        /// </summary>
        public static void CommList(string[] args)
        {
            if (args.Length != 2 && args.Length != 3)
            {
                Console.WriteLine("usage: listgames sourcedrive savelist");
                Console.WriteLine("sourcedrive: source wbfs drive in format 'X:\\' or just 'X'");
                Console.WriteLine("savelist: optional, a list to be created with the games of the wbfs drive");
                return;
            }

            string wbfsdrive = "";
            // Of all the commands, only this one keeps arguments longer than three characters as
            // given. "E" and "E:" both become "E:\\", "E:\\" is kept, and a longer string such as
            // a path is passed to Open unchanged.
            if (args[1].Length > 3)
                wbfsdrive = args[1];
            else
                wbfsdrive = args[1].Length == 3 && args[1].EndsWith(":\\") ? args[1] : args[1][0] + ":\\";

            WBFSSync.WBFSDevice wbfs = new WBFSDevice();
            // The second argument is passed as false in every command that opens a device or scrub
            // file.
            int error = wbfs.Open(wbfsdrive, false);
            if (error != 0)
            {
                Console.WriteLine("ERROR");
                Console.WriteLine(FormatErrorCode(error));
                return;
            }
            // The capacity given here is the disc count in characters, so it is only a starting
            // size; the builder grows as lines are appended.
            StringBuilder discTable = new StringBuilder(wbfs.DiscCount);
            
            IDisc disc = null;
            int i = 0;

            discTable.AppendLine(String.Format("{0} Games", wbfs.DiscCount));
            // Walks indices from 0 until GetDiscByIndex returns null, so the loop ends at the
            // first missing index rather than at DiscCount.
            while ((disc = wbfs.GetDiscByIndex(i++)) != null)
            {
                string strSize = disc.WBFSSize.ToString();
                // Inserts thousands separators from the right so earlier positions stay valid. For
                // "1234567", x=4 gives "1234,567", then x=1 gives "1,234,567", then x=-2 stops.
                // Values of three digits or fewer are left unchanged.
                for (int x = strSize.Length - 3; x > 0; x -= 3)
                    strSize = strSize.Insert(x, ",");

                // Fixed-width columns: code left-aligned in 6, name left-aligned in 32, size
                // right-aligned in 13, then "DL" or two spaces. Longer values are not cut and
                // shift the columns to their right.
                discTable.AppendLine(String.Format("{0,-6} - {1,-32} - {2,13} {3,2}", disc.Code, disc.Name, strSize, disc.IsDoubleLayer ? "DL" : "  "));

            }

            // The device is closed before anything is printed or written, so a failed file write
            // below cannot leave it open.
            wbfs.Close();

            Console.WriteLine(discTable.ToString());

            if (args.Length == 3)
            {
                try
                {
                    // Writes with the system's default ANSI code page, not UTF-8. Any exception
                    // from the write, such as a bad path or access denial, is caught and reported
                    // as a generic message.
                    File.WriteAllText(args[2], discTable.ToString(), Encoding.Default);
                }
                catch
                {
                    Console.WriteLine("ERROR");
                    Console.WriteLine("Error writing list file");
                }
            }
        }

        /// <summary>
        /// Copies a disc image into a WBFS drive. args[1] is the drive and args[2] is the source
        /// file. The source is checked before the drive is opened, so a missing file never opens
        /// the device.
        /// </summary>
        public static void CommAdd(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: add destdrive filein");
                Console.WriteLine("destdrive: destination wbfs drive in format 'X:\\' or just 'X'");
                Console.WriteLine("filein: source file, iso or syncscrub");
                return;
            }

            if (!File.Exists(args[2]))
            {
                Console.WriteLine("ERROR");
                Console.WriteLine("File not found");
                return;
            }

            FileIn = args[2];
            FileOut = args[1];

            // Unlike the list command, longer arguments are reduced to their first letter:
            // "E:\\games" becomes "E:\\".
            string wbfsdrive = args[1].Length == 3 && args[1].EndsWith(":\\") ? args[1] : args[1][0] + ":\\";
            
            WBFSSync.WBFSDevice wbfs = new WBFSDevice();
            int error = wbfs.Open(wbfsdrive, false);
            if (error != 0)
            {
                Console.WriteLine("ERROR");
                Console.WriteLine(FormatErrorCode(error));
                return;
            }

            // IsScrubDisc returns 0 when the file is a syncscrub. In that case the scrub file is
            // opened and passed as an object; any other file is passed by path for the library to
            // read directly.
            if (ScrubDisc.IsScrubDisc(args[2]) == 0)
            {
                ScrubDisc scrub = new ScrubDisc();
                error = scrub.Open(args[2], false);
                if (error != 0)
                {
                    // The device is already open at this point, so it is closed before returning
                    // on a scrub open failure.
                    wbfs.Close();
                    Console.WriteLine("ERROR");
                    Console.WriteLine(FormatErrorCode(error));
                    return;
                }
                StartTimer();
                error = wbfs.AddDisc(scrub, Progress, false);
                // StopTimer runs before the scrub file is closed so the progress display stops
                // before any further cleanup. The error from AddDisc is kept and reported only
                // after both handles are closed.
                StopTimer();
                scrub.Close();
            }
            else
            {
                StartTimer();
                error = wbfs.AddDisc(args[2], Progress, false);
                StopTimer();
            }

            wbfs.Close();

            if (error == 0)
                Console.WriteLine("SUCCEEDED");
            else
            {
                Console.WriteLine("ERROR");
                Console.WriteLine(FormatErrorCode(error));
            }
        }

        /// <summary>
        /// Writes one disc from a WBFS drive to an ISO, or to a syncscrub when args[4] is "-s".
        /// Arguments are the drive, the game code and the output path.
        /// </summary>
        public static void CommExtract(string[]args)
        {
            if (args.Length != 4 && args.Length != 5)
            {
                Console.WriteLine("usage: extract sourcedrive gamecode fileout -s");
                Console.WriteLine("sourcedrive: source wbfs drive in format 'X:\\' or just 'X'");
                Console.WriteLine("gamecode: the 6 letter game code from the game in the wbfs drive");
                Console.WriteLine("fileout: destination file, output will be an iso or a syncscrub");
                Console.WriteLine("-s: optional, extract to syncscrub instead of iso");
                return;
            }

            string wbfsdrive = args[1].Length == 3 && args[1].EndsWith(":\\") ? args[1] : args[1][0] + ":\\";

            WBFSSync.WBFSDevice wbfs = new WBFSDevice();
            int error = wbfs.Open(wbfsdrive, false);
            if (error != 0)
            {
                Console.WriteLine("ERROR");
                Console.WriteLine(FormatErrorCode(error));
                return;
            }

            // Matching "-s" ignores case. Any other fifth argument is accepted silently and falls
            // back to ISO output.
            bool scrub = args.Length == 5 && string.Compare(args[4], "-s", true) == 0;

            if (scrub)
            {
                // The extension check is case-sensitive, so "game.ISO" becomes "game.ISO.iso". The
                // extended name is written back into args, and the later cleanup uses it.
                if (!args[3].EndsWith(".syncscrub"))
                    args[3] += ".syncscrub";
            }
            else
            {
                if (!args[3].EndsWith(".iso"))
                    args[3] += ".iso";
            }

            // Display only: drive plus code, such as "E:\\RSPE01", shown as the source in the
            // progress output.
            FileIn = wbfsdrive + args[2];
            FileOut = args[3];

            IDisc disc = wbfs.GetDiscByCode(args[2]);
            // default(IDisc) is null for an interface, so this is a null check on the lookup
            // result.
            if (disc == default(IDisc))
            {
                wbfs.Close();
                Console.WriteLine("ERROR");
                Console.WriteLine("Disc not found!");
                return;
            }

            if (scrub)
            {
                StartTimer();
                // The scrub path uses the disc object alone and the ISO path goes through the
                // device. Both run while the device is still open, which is why Close comes after
                // them.
                error = ScrubDisc.CreateScrub(disc, args[3], Progress);
                StopTimer();
            }
            else
            {
                StartTimer();
                error = wbfs.ExtractDisc(args[3], disc, Progress);
                StopTimer();
            }

            wbfs.Close();

            if (error == 0)
                Console.WriteLine("SUCCEEDED");
            else
            {
                Console.WriteLine("ERROR");
                Console.WriteLine(FormatErrorCode(error));
                // On failure any partial output is removed so a half-written image is not mistaken
                // for a good one. A file that already existed at that path is deleted too.
                if (File.Exists(args[3]))
                    File.Delete(args[3]);
            }
        }
        
        /// <summary>
        /// Converts an ISO file into a syncscrub without touching any WBFS drive. args[3]
        /// optionally picks which partitions are kept.
        /// </summary>
        public static void CommScrub(string[] args)
        {
            if (args.Length != 3 && args.Length != 4)
            {
                Console.WriteLine("usage: scrub filein fileout -psX");
                Console.WriteLine("filein: source file, must be an iso");
                Console.WriteLine("fileout: destination file, output will be a syncscrub");
                Console.WriteLine("-psX: optional, Partition Selection, can be:");
                Console.WriteLine("-ps0: default, OnlyGamePartition");
                Console.WriteLine("-ps1: RemoveUpdatePartition");
                Console.WriteLine("-ps2: AllPartitions");
                return;
            }

            WBFSSync.PartitionSelection partSel = WBFSSync.PartitionSelection.OnlyGamePartition;

            // An unrecognised switch matches no case and leaves the default OnlyGamePartition,
            // with no message.
            if (args.Length == 4)
            {
                switch (args[3])
                {
                    case "-ps0":
                        partSel = WBFSSync.PartitionSelection.OnlyGamePartition;
                        break;
                    case "-ps1":
                        partSel = WBFSSync.PartitionSelection.RemoveUpdatePartition;
                        break;
                    case "-ps2":
                        partSel = WBFSSync.PartitionSelection.AllPartitions;
                        break;
                }
            }

            if (!File.Exists(args[1]))
            {
                Console.WriteLine("ERROR");
                Console.WriteLine("File not found");
                return;
            }

            // The output name always ends in ".syncscrub", appended if missing, so "out" becomes
            // "out.syncscrub".
            if (!args[2].EndsWith(".syncscrub"))
                args[2] += ".syncscrub";

            FileIn = args[1];
            FileOut = args[2];

            StartTimer();
            // No device or scrub object is opened here; the library works from the two paths, so
            // there is nothing to close afterwards.
            int error = ScrubDisc.CreateScrub(args[1], args[2], Progress, partSel);
            StopTimer();

            if (error == 0)
                Console.WriteLine("SUCCEEDED");
            else
            {
                Console.WriteLine("ERROR");
                Console.WriteLine(FormatErrorCode(error));
                if (File.Exists(args[2]))
                    File.Delete(args[2]);
            }
        }

        /// <summary>
        /// Rebuilds an ISO from a syncscrub file. The scrub file is opened first, and its Open
        /// result decides whether extraction runs at all.
        /// </summary>
        public static void CommUnscrub(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: unscrub filein fileout");
                Console.WriteLine("filein: source file, must be a syncscrub");
                Console.WriteLine("fileout: destination file, output will be an iso");
                return;
            }

            if (!File.Exists(args[1]))
            {
                Console.WriteLine("ERROR");
                Console.WriteLine("File not found");
                return;
            }

            if (!args[2].EndsWith(".iso"))
                args[2] += ".iso";

            FileIn = args[1];
            FileOut = args[2];
            
            ScrubDisc scrub = new ScrubDisc();
            // If Open fails there is nothing to close, so the method returns directly.
            int error = scrub.Open(args[1], false);
            if (error != 0)
            {
                Console.WriteLine("ERROR");
                Console.WriteLine(FormatErrorCode(error));
                return;
            }

            StartTimer();
            error = scrub.Extract(args[2], Progress);
            StopTimer();

            // Closed after StopTimer but before the result is printed, whether or not extraction
            // succeeded.
            scrub.Close();
            
            if (error == 0)
                Console.WriteLine("SUCCEEDED");
            else
            {
                Console.WriteLine("ERROR");
                Console.WriteLine(FormatErrorCode(error));
                if (File.Exists(args[2]))
                    File.Delete(args[2]);
            }
        }

        /// <summary>
        /// Updates a syncscrub file in place through ScrubDisc.UpdateScrub, with no progress
        /// display.
        /// </summary>
        public static void CommUpdateScrub(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: updatescrub filein");
                Console.WriteLine("filein: source file, must be a syncscrub");
                return;
            }

            if (!File.Exists(args[1]))
            {
                Console.WriteLine("ERROR");
                Console.WriteLine("File not found");
                return;
            }

            int error = ScrubDisc.UpdateScrub(args[1]);

            
            // Unlike the other file commands, a failure deletes nothing, because the only file
            // involved is the user's input.
            if (error == 0)
                Console.WriteLine("SUCCEEDED");
            else
            {
                Console.WriteLine("ERROR");
                Console.WriteLine(FormatErrorCode(error));
            }
        }

        /// <summary>
        /// Converts a cISO file to an ISO, or to a syncscrub with "-s". Argument handling mirrors
        /// the extract command, with one fewer leading argument.
        /// </summary>
        public static void CommUnCIso(string[] args)
        {
            if (args.Length != 3 && args.Length != 4)
            {
                Console.WriteLine("usage: unciso filein fileout -s");
                Console.WriteLine("filein: source file, must be a cISO");
                Console.WriteLine("fileout: destination file, output will be an iso");
                Console.WriteLine("-s: optional, extract to syncscrub instead of iso");
                return;
            }

            if (!File.Exists(args[1]))
            {
                Console.WriteLine("ERROR");
                Console.WriteLine("File not found");
                return;
            }

            bool scrub = args.Length == 4 && string.Compare(args[3], "-s", true) == 0;

            if (scrub)
            {
                if (!args[2].EndsWith(".syncscrub"))
                    args[2] += ".syncscrub";
            }
            else
            {
                if (!args[2].EndsWith(".iso"))
                    args[2] += ".iso";
            }

            FileIn = args[1];
            FileOut = args[2];

            // Starts at 0 but is always overwritten by one of the two branches below.
            int error = 0;
            if (scrub)
            {
                StartTimer();
                error = ScrubDisc.CreateScrubFromCISO(args[1], args[2], Progress);
                StopTimer();
            }
            else
            {
                StartTimer();
                error = ScrubDisc.ExtractCISO(args[1], args[2], Progress);
                StopTimer();
            }

            if (error == 0)
                Console.WriteLine("SUCCEEDED");
            else
            {
                Console.WriteLine("ERROR");
                Console.WriteLine(FormatErrorCode(error));
                if (File.Exists(args[2]))
                    File.Delete(args[2]);
            }
        }

        /// <summary>
        /// Removes one disc, found by game code, from a WBFS drive.
        /// </summary>
        public static void CommDelete(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: delete sourcedrive gamecode");
                Console.WriteLine("sourcedrive: source wbfs drive in format 'X:\\' or just 'X'");
                Console.WriteLine("gamecode: the 6 letter game code from the game in the wbfs drive");
                return;
            }

            string wbfsdrive = args[1].Length == 3 && args[1].EndsWith(":\\") ? args[1] : args[1][0] + ":\\";

            WBFSSync.WBFSDevice wbfs = new WBFSDevice();
            int error = wbfs.Open(wbfsdrive, false);
            if (error != 0)
            {
                Console.WriteLine("ERROR");
                Console.WriteLine(FormatErrorCode(error));
                return;
            }

            IDisc disc = wbfs.GetDiscByCode(args[2]);
            if (disc == default(IDisc))
            {
                wbfs.Close();
                Console.WriteLine("ERROR");
                Console.WriteLine("Disc not found!");
                return;
            }

            // Delete is called on the disc object while its device is still open; the device is
            // closed only after the call returns.
            error = disc.Delete();

            wbfs.Close();

            if (error == 0)
                Console.WriteLine("SUCCEEDED");
            else
            {
                Console.WriteLine("ERROR");
                Console.WriteLine(FormatErrorCode(error));
            }
        }

        /// <summary>
        /// Rewrites the stored code and name of one disc found by its current code.
        /// </summary>
        public static void CommRename(string[] args)
        {
            if (args.Length != 5)
            {
                Console.WriteLine("usage: rename sourcedrive gamecode newcode newname");
                Console.WriteLine("sourcedrive: source wbfs drive in format 'X:\\' or just 'X'");
                Console.WriteLine("gamecode: the 6 letter game code from the game in the wbfs drive");
                Console.WriteLine("newcode: the new 6 letter game code to assign to the game");
                Console.WriteLine("newname: the new name to assign to the game, 32 characters max");
                return;
            }

            string wbfsdrive = args[1].Length == 3 && args[1].EndsWith(":\\") ? args[1] : args[1][0] + ":\\";

            WBFSSync.WBFSDevice wbfs = new WBFSDevice();
            int error = wbfs.Open(wbfsdrive, false);
            if (error != 0)
            {
                Console.WriteLine("ERROR");
                Console.WriteLine(FormatErrorCode(error));
                return;
            }

            IDisc disc = wbfs.GetDiscByCode(args[2]);
            if (disc == default(IDisc))
            {
                wbfs.Close();
                Console.WriteLine("ERROR");
                Console.WriteLine("Disc not found!");
                return;
            }

            // Passes args[4], the new name in the usage text, before args[3], the new code.
            // Swapping them would store the name as the code. The device is closed whatever the
            // result.
            error = wbfs.ChangeDiscHeader(disc, args[4], args[3]);

            wbfs.Close();

            if (error == 0)
                Console.WriteLine("SUCCEEDED");
            else
            {
                Console.WriteLine("ERROR");
                Console.WriteLine(FormatErrorCode(error));
            }
        }

        /// <summary>
        /// Formats the given drive as WBFS through the static WBFSDevice.Format without opening it
        /// first. There is no confirmation prompt, so existing data on that drive is affected as
        /// soon as the command runs.
        /// </summary>
        public static void CommFormat(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: format sourcedrive");
                Console.WriteLine("sourcedrive: source drive in format 'X:\\' or just 'X'");
                return;
            }

            // Uses the same drive-letter rule as the other single-drive commands: any input other
            // than "X:\\" is reduced to its first character plus ":\\".
            string wbfsdrive = args[1].Length == 3 && args[1].EndsWith(":\\") ? args[1] : args[1][0] + ":\\";

            int error = WBFSDevice.Format(wbfsdrive);
            if (error == 0)
                Console.WriteLine("SUCCEEDED");
            else
            {
                Console.WriteLine("ERROR");
                Console.WriteLine(FormatErrorCode(error));
            }
        }
    }
}
