/*
 * Inspects a drive that holds a WBFS partition and saves its first WBFS sector to a file.
 * DumpCommand takes a drive letter. Dump then opens the raw volume and reads the first device
 * sector as the partition head. It checks the head's magic, sector-count and sector-size fields
 * against the device geometry and corrects them in its in-memory copy, derives the WBFS sector
 * size, and scans the start of each WBFS sector for a Wii disc header. Progress is shared through
 * the static step, steps, log and file fields, and each LogLine, Log or scan iteration redraws a
 * full-screen text frame through Draw. On success the sector 0 bytes and the log go to a Dump
 * folder on the desktop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.IO;

using WBFSSync;

namespace DevConsole
{
    static class DeviceDump
    {
        /// <summary>
        /// The progress bar shows step/steps; steps starts at 1 so an idle bar is 0/1 and empty.
        /// </summary>
        static long step = 0;
        static long steps = 1;
        /// <summary>
        /// Entries are only ever added, never cleared here, so lines from earlier dumps stay on
        /// screen and are saved again in Log.txt.
        /// </summary>
        static List<string> log = new List<string>();
        /// <summary>
        /// Text shown on the status line above the progress bar.
        /// </summary>
        static string file = "";

        internal const Int32 wbfsMagic = 0x57424653;
        internal const UInt32 wiidiscMagic = 0x5D1C9EA3;
        internal const UInt16 discHeaderCopySize = 0x100;
        internal const Byte wiiSectorSize_s = 15;									// bitshift
        internal const UInt32 wiiSectorSize = (1 << wiiSectorSize_s);				// 32768
        internal const UInt32 wiiSectorsPerDisc = 286864;
        private const int wbfsHeadMagicPos = 0;
        /// <summary>
        /// The head stores the device sector count as a big-endian 32-bit value at offset 4. The
        /// bytes at 8 and 9 are power-of-two shifts for the device sector size and the WBFS sector
        /// size.
        /// </summary>
        internal const int wbfsHeadHdSecsPos = 4;
        internal const int wbfsHeadHdSecSz = 8;
        internal const int wbfsHeadWbfsSecSz = 9;
        internal const int wbfsHeadDiscTable = 12;
        public const int wiidiscMagicPos = 0x18;
        public const UInt32 wbfsHeaderSize = 12;

        private static void LogLine(string format, params object[] args)
        {
            log.Add(string.Format(format, args));
            Draw();
        }

        /// <summary>
        /// Appends to the newest entry, so LogLine must have run at least once before; this is how
        /// "Ok" ends up on the same line as its "...".
        /// </summary>
        private static void Log(string format, params object[] args)
        {
            log[log.Count - 1] += string.Format(format, args);
            Draw();
        }

        public static void DumpCommand(string[] args)
        {
            // args[0] is the command word and args[1] the drive; only the first character of
            // args[1] is used.
            if (args.Length != 2)
            {
                Console.WriteLine("dump DRIVE-LETTER");
                return;
            }
            Dump(args[1][0]);
        }

        private static void Dump(char drive)
        {
            step = 0;
            steps = 1;
            // Builds the Win32 raw-volume path for the letter, e.g. \\.\E:.
            string dev = "\\\\.\\" + drive + ':';
            byte[] buffer = null;
            byte[] wbfssector0 = null;
            LogLine("Opening Drive '{0}'...", dev);
            // The device is opened unbuffered, so each read below uses an offset and length that
            // are whole multiples of the device sector size.
            WBFSSync.IIOContext ctxt = IOManager.CreateIOContext("DEVVERIFY", dev, FileAccess.ReadWrite, FileShare.None, 0, FileMode.Open, WBFSSync.EFileAttributes.EFA_NO_BUFFERING);
            if (ctxt.Result != IORet.IOR_Ok)
            {
                LogLine("Failed to open device! Error {0}", ctxt.Result);
            }
            else if (ctxt.Lock() != IORet.IOR_Ok)
            {
                LogLine("Failed to open device! Error {0}", ctxt.Result);
            }
            else
            {
                DISK_GEOMETRY geo = ctxt.GetDiskGeometry();
                PARTITION_INFORMATION pinfo = ctxt.GetPartitionInformation();
                if (geo.BytesPerSector == 0)
                {
                    LogLine("Device is empty!");
                }
                else
                {
                    LogLine("Loading partition Head...");
                    UInt32 lba = 0;
                    UInt32 hdSectorSize = geo.BytesPerSector;
                    // Example: a 500,000,000,000-byte partition with 512-byte sectors gives
                    // 976,562,500 sectors.
                    UInt32 hdSecs = (uint)(pinfo.PartitionLength / hdSectorSize);
                    byte hdSecSzS = bitshift(hdSectorSize);
                    // The 64-bit product keeps large partitions from overflowing; the 500 GB
                    // example gives 15,258,789 Wii sectors of 32 KiB.
                    UInt32 wiiSecs = (uint)(((UInt64)hdSecs * hdSectorSize) / wiiSectorSize);

                    buffer = new byte[hdSectorSize];

                    if (ctxt.Read(buffer, lba * hdSectorSize, (int)hdSectorSize) != IORet.IOR_Ok)
                    {
                        LogLine("Failed to read device! Error {0}", ctxt.Result);
                    }
                    else
                    {
                        Log("Ok");

                        // The magic is read in host order and compared with the byte-swapped
                        // constant, so it matches the value stored big-endian on disk.
                        UInt32 magic = BitConverter.ToUInt32(buffer, wbfsHeadMagicPos);
                        UInt32 sectors = ntohi(BitConverter.ToUInt32(buffer, wbfsHeadHdSecsPos));
                        byte sectorsize = buffer[wbfsHeadHdSecSz];

                        if (magic != htoni(wbfsMagic))
                        {
                            LogLine("Incorrect partition magic, fixing...");
                            byte[] buf = BitConverter.GetBytes(htoni(wbfsMagic));
                            buf.CopyTo(buffer, wbfsHeadMagicPos);
                            Log("Ok");
                        }
                        if (sectors != hdSecs)
                        {
                            LogLine("Incorrect partition total sectors, fixing...");
                            byte[] buf = BitConverter.GetBytes(htoni(hdSecs));
                            buf.CopyTo(buffer, wbfsHeadHdSecsPos);
                            Log("Ok");
                        }
                        if (sectorsize != hdSecSzS)
                        {
                            LogLine("Incorrect partition sector size, fixing...");
                            buffer[wbfsHeadHdSecSz] = hdSecSzS;
                            Log("Ok");
                        }

                        // Picks the smallest n from 6 to 10 with wiiSecs below 2^(16+n), or 11 if
                        // none fits. For 15,258,789, n = 8 (2^24 = 16,777,216), so the shift is 23
                        // and a WBFS sector is 8 MiB.
                        byte n;
                        for (n = 6; n < 11; ++n)
                        {
                            if (wiiSecs < (1 << (16 + n)))
                                break;
                        }
                        byte wbfsSecSzS_correct = (byte)(n + wiiSectorSize_s);
                        buffer[wbfsHeadWbfsSecSz] = wbfsSecSzS_correct;

                        UInt32 wbfsSecSzU_correct = (uint)(1 << wbfsSecSzS_correct);
                        // WBFS sectors on the partition: 15,258,789 >> 8 = 59,604 in the example.
                        UInt16 sectors_correct = (UInt16)(wiiSecs >> (wbfsSecSzS_correct - wiiSectorSize_s));
                        UInt16 sectors_per_disc_correct = (UInt16)(wiiSectorsPerDisc >> (wbfsSecSzS_correct - wiiSectorSize_s));
                        UInt16 blocksize_correct = (UInt16)(Align_LBA(discHeaderCopySize + (sectors_per_disc_correct * 2), hdSectorSize));
                        UInt32 freeblks_correct = (UInt32)((wbfsSecSzU_correct - (sectors_correct / 8)) >> hdSecSzS);

                        UInt16 maxDiscEntries_correct = (UInt16)(Math.Min((UInt16)(((freeblks_correct - 1) / (blocksize_correct >> hdSecSzS))), hdSectorSize - wbfsHeaderSize));

                        LogLine("Loading WBFS Sector 0...");
                        wbfssector0 = new byte[wbfsSecSzU_correct];
                        // Reads from offset 0, so these bytes begin with the head sector already
                        // checked above.
                        if (ctxt.Read(wbfssector0, lba * hdSectorSize, (int)wbfsSecSzU_correct) != IORet.IOR_Ok)
                        {
                            LogLine("Failed to read device! Error {0}", ctxt.Result);
                        }
                        else
                        {
                            Log("Ok");

                            LogLine("Searching for disc heads...");
                            steps = sectors_correct;
                            step = 1;
                            bool failed = false;
                            // Sector 0 holds the partition header, so the scan starts at 1. Only
                            // the first device sector of each WBFS sector is read and tested.
                            for (int i = 1; i < sectors_correct; i++)
                            {
                                ++step;
                                file = string.Format("{0}\\SECTORTABLE[{1}]", dev, i);
                                Draw();
                                // uint times int is computed as long, so offsets past 4 GiB do not
                                // wrap.
                                Int64 currentDiscPos = wbfsSecSzU_correct * i;
                                byte[] discbuffer = new byte[hdSectorSize];
                                if (ctxt.Read(discbuffer, currentDiscPos, (int)hdSectorSize) != IORet.IOR_Ok)
                                {
                                    LogLine("Failed to read device! Error {0}", ctxt.Result);
                                    failed = true;
                                    break;
                                }

                                // The disc header keeps its magic big-endian at 0x18, so it is
                                // read with _be32 rather than BitConverter.
                                UInt32 discMagic = _be32(discbuffer, wiidiscMagicPos);
                                if (discMagic == wiidiscMagic)
                                {
                                    // The first 6 bytes are shown as the disc ID, and the 32 bytes
                                    // from 0x20, minus trailing nulls, as its title.
                                    string name = Encoding.Default.GetString(discbuffer, 0, 6);
                                    string extname = Encoding.Default.GetString(discbuffer, 0x20, 0x20).TrimEnd('\0');
                                    LogLine("Found possible disc head '{0} - {1}' in sector '{2}'", name, extname, i);
                                }
                            }
                            if (!failed)
                            {
                                LogLine("Saving dump...");

                                // Any existing wbfssec0.dump and Log.txt in this folder are
                                // overwritten.
                                string path = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\Dump\\";
                                Directory.CreateDirectory(path);

                                File.WriteAllBytes(path + "wbfssec0.dump", wbfssector0);
                                File.WriteAllLines(path + "Log.txt", log.ToArray(), Encoding.Default);

                                LogLine("Done.");
                            }
                        }
                    }
                }
            }
            // Every path, including failed opens, ends here: the context is unlocked and closed, a
            // key is awaited, and control returns to the main screen.
            buffer = null;
            wbfssector0 = null;
            ctxt.Unlock();
            ctxt.Close();

            Console.Write("Press Any Key");
            Console.ReadKey(true);

            Program.LoadMainScreen();
        }

        /// <summary>
        /// Builds the whole frame as one string with no newlines. Each row is exactly WindowWidth
        /// characters, so the console wraps it onto the next row.
        /// </summary>
        private static void Draw()
        {
            int i = 0;
            StringBuilder sb = new StringBuilder();

            sb.Append('╔');
            for (i = 0; i < Console.WindowWidth - 2; ++i)
                sb.Append('═');
            sb.Append('╗');
            sb.Append("║ Disk dump utility");
            for (i = 0; i < Console.WindowWidth - 20; ++i)
                sb.Append(' ');
            sb.Append('║');
            sb.Append('╠');
            for (i = 0; i < Console.WindowWidth - 2; ++i)
                sb.Append('═');
            sb.Append('╣');

            // The frame uses 9 rows besides the log area, so it fills WindowHeight - 2 rows; at
            // height 25 that shows the newest 14 entries.
            int maxLines = Console.WindowHeight - 11;
            int logCount = log.Count - maxLines;

            for (i = Math.Max(logCount, 0); i < log.Count; ++i)
            {
                sb.Append('║');
                string text = log[i];
                if (text.Length > Console.WindowWidth - 2)
                    text = text.Substring(0, Console.WindowWidth - 2);
                sb.Append(text);
                for (int j = 0; j < Console.WindowWidth - text.Length - 2; ++j)
                    sb.Append(' ');
                sb.Append('║');
            }

            // After the loop above, i equals log.Count, so blank rows are added only while fewer
            // than maxLines entries exist.
            while (i++ < maxLines)
            {
                sb.Append('║');
                for (int j = 0; j < Console.WindowWidth - 2; ++j)
                    sb.Append(' ');
                sb.Append('║');
            }

            sb.Append('╠');
            for (i = 0; i < Console.WindowWidth - 2; ++i)
                sb.Append('═');
            sb.Append('╣');

            sb.Append('║');
            for (i = 0; i < Console.WindowWidth - 2; ++i)
                sb.Append(' ');
            sb.Append('║');

            sb.Append("║ ");
            string tx = file;
            if (tx.Length > Console.WindowWidth - 4)
                tx = tx.Substring(0, Console.WindowWidth - 4);
            sb.Append(tx);
            for (int j = 0; j < Console.WindowWidth - tx.Length - 4; ++j)
                sb.Append(' ');
            sb.Append(" ║");


            sb.Append("║ ");
            // Example: width 80, step 30 of 60 gives 38 full blocks followed by 38 light ones.
            float fill = (Console.WindowWidth-4) * (float)step / steps;
            for (i = 0; i < (int)fill; ++i)
                sb.Append('█');
            while (i++ < Console.WindowWidth-4)
                sb.Append('░');
            sb.Append(" ║");

            sb.Append('║');
            for (int j = 0; j < Console.WindowWidth - 2; ++j)
                sb.Append(' ');
            sb.Append('║');

            sb.Append('╚');
            for (int j = 0; j < Console.WindowWidth - 2; ++j)
                sb.Append('═');
            sb.Append('╝');

            Console.Clear();
            Console.ResetColor();
            Console.Write(sb.ToString());
        }
        #region helper Functions
        /// <summary>
        /// Returns floor(log2(size)) for size 2 or more, e.g. 512 gives 9 and 4096 gives 12. Sizes
        /// 0 and 1 both give 1 because the loop body runs once.
        /// </summary>
        internal static byte bitshift(UInt32 size)
        {
            byte BitShift = 0;
            do
            {
                size >>= 1;
                ++BitShift;
            } while (size > 1);
            return BitShift;
        }
        /// <summary>
        /// Rounds x up to a multiple of a power-of-two sector size, e.g. 2496 with 512 gives 2560.
        /// </summary>
        internal static int Align_LBA(int x, UInt32 hdSectorSize)
        {
            return (((x) + (int)hdSectorSize - 1) & ~((int)hdSectorSize - 1));
        }
        /// <summary>
        /// Reads four bytes at i as a big-endian value, e.g. 5D 1C 9E A3 gives 0x5D1C9EA3.
        /// </summary>
        internal static UInt32 _be32(byte[] p, UInt32 i)
        {
            return ((UInt32)(p[i + 0] << 24) | (UInt32)(p[i + 1] << 16) | (UInt32)(p[i + 2] << 8) | (UInt32)(p[i + 3] << 0));
        }
        /// <summary>
        /// Sectors are numbered from 1 in a bitmap of big-endian 32-bit words at pos. Sector 33 is
        /// bit 0 of word 1, and the result is true when that bit is clear.
        /// </summary>
        internal static Boolean IsSectorUsed(byte[] wbfssector0, Int32 pos, UInt16 sector)
        {
            int i = (sector - 1) / 32;
            UInt32 s = ntohi(BitConverter.ToUInt32(wbfssector0, pos + (4 * i)));
            return ((s & (1 << ((sector - 1) % 32))) == 0);
        }
        #endregion
        #region Endian functions
        /// <summary>
        /// NetworkToHostOrder swaps bytes on little-endian hosts and does nothing on big-endian
        /// ones; the casts keep the unsigned bit pattern.
        /// </summary>
        private static UInt32 ntohi(UInt32 i)
        {
            return (UInt32)IPAddress.NetworkToHostOrder((Int32)i);
        }
        private static UInt16 ntohs(UInt16 i)
        {
            return (UInt16)IPAddress.NetworkToHostOrder((Int16)i);
        }
        private static UInt64 ntohl(UInt64 i)
        {
            return (UInt64)IPAddress.NetworkToHostOrder((Int64)i);
        }
        private static UInt32 htoni(UInt32 i)
        {
            return (UInt32)IPAddress.HostToNetworkOrder((Int32)i);
        }
        private static UInt16 htons(UInt16 i)
        {
            return (UInt16)IPAddress.HostToNetworkOrder((Int16)i);
        }
        private static UInt64 htonl(UInt64 i)
        {
            return (UInt64)IPAddress.HostToNetworkOrder((Int64)i);
        }
        #endregion
    }
}
