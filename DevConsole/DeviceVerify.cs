/*
 * Reads a raw volume's WBFS sector 0 and reports each mismatch it finds, counting them in a shared
 * static tally. VerifyCommand takes the drive letter, Verify opens and locks the volume, and Check
 * derives the expected layout from the device geometry. Check then walks the header fields, each
 * used slot's sector table and finally the free map. Only a failed read or a wrong partition magic
 * ends Check early. The owner array filled by the slot pass is what the free-sector pass compares
 * against, so the passes must run in this order.
 */
using System;
using System.IO;
using System.Text;

using WBFSSync;

namespace DevConsole
{
    /// <summary>
    /// Checks a WBFS partition, reading only: the header against the device, every used disc
    /// slot, and the sectors marked used that no disc uses. It works out the layout from the
    /// device with the same formulas as DeviceDump.
    /// </summary>
    static class DeviceVerify
    {
        /// <summary>
        /// Verify resets this before each run, so the final message counts only that run's
        /// findings.
        /// </summary>
        static int problems = 0;

        private static void Finding(string format, params object[] args)
        {
            problems++;
            Console.WriteLine(format, args);
        }

        public static void VerifyCommand(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("verify DRIVE-LETTER");
                return;
            }
            Verify(args[1][0]);
        }

        private static void Verify(char drive)
        {
            problems = 0;
            string dev = "\\\\.\\" + drive + ':';
            Console.WriteLine("Opening Drive '{0}'...", dev);
            IIOContext ctxt = IOManager.CreateIOContext("DEVVERIFY", dev, FileAccess.Read, FileShare.ReadWrite, 0, FileMode.Open, EFileAttributes.EFA_NO_BUFFERING);
            // Lock is tried only when the open worked; on a failed open the Unlock and Close below
            // just return IOR_ContextClosed.
            if (ctxt.Result != IORet.IOR_Ok || ctxt.Lock() != IORet.IOR_Ok)
                Console.WriteLine("Failed to open device! Error {0}", ctxt.Result);
            else if (ctxt.GetDiskGeometry().BytesPerSector == 0)
                Console.WriteLine("Device is empty!");
            else
            {
                Check(ctxt);
                Console.WriteLine(problems == 0 ? "Done. No problems found." : "Done. {0} problems found.", problems);
            }
            ctxt.Unlock();
            ctxt.Close();
        }

        private static void Check(IIOContext ctxt)
        {
            UInt32 hdSectorSize = ctxt.GetDiskGeometry().BytesPerSector;
            UInt32 hdSecs = (uint)(ctxt.GetPartitionInformation().PartitionLength / hdSectorSize);
            byte hdSecSzS = DeviceDump.bitshift(hdSectorSize);
            UInt32 wiiSecs = (uint)(((UInt64)hdSecs * hdSectorSize) / DeviceDump.wiiSectorSize);
            byte n;
            // Picks the smallest n from 6 to 10 for which the Wii sector count shifted right by n
            // fits in 16 bits, else 11; 10,000,000 Wii sectors gives n = 8 and 39062 WBFS sectors.
            for (n = 6; n < 11; ++n)
            {
                if (wiiSecs < (1 << (16 + n)))
                    break;
            }
            byte wbfsSecSzS = (byte)(n + DeviceDump.wiiSectorSize_s);
            UInt32 wbfsSecSzU = (uint)(1 << wbfsSecSzS);
            UInt16 sectors = (UInt16)(wiiSecs >> (wbfsSecSzS - DeviceDump.wiiSectorSize_s));
            UInt16 sectorsPerDisc = (UInt16)(DeviceDump.wiiSectorsPerDisc >> (wbfsSecSzS - DeviceDump.wiiSectorSize_s));
            UInt16 blocksize = (UInt16)(DeviceDump.Align_LBA(DeviceDump.discHeaderCopySize + (sectorsPerDisc * 2), hdSectorSize));
            // Hard-disk sectors before the free map, which starts sectors / 8 bytes before the end
            // of WBFS sector 0, aligned down to a hard-disk sector.
            UInt32 freeblks = (UInt32)((wbfsSecSzU - (sectors / 8)) >> hdSecSzS);
            // Slots are limited both by the disc blocks that fit between the first hard-disk
            // sector and the free map and by the table bytes left after the header.
            UInt16 maxDiscEntries = (UInt16)(Math.Min((UInt16)(((freeblks - 1) / (blocksize >> hdSecSzS))), hdSectorSize - DeviceDump.wbfsHeaderSize));

            Console.WriteLine("Loading WBFS Sector 0...");
            // The header, disc table, disc blocks and free map all lie within this one buffer, so
            // the later passes index into it without further reads.
            byte[] wbfssector0 = new byte[wbfsSecSzU];
            if (ctxt.Read(wbfssector0, 0, (int)wbfsSecSzU) != IORet.IOR_Ok)
            {
                Finding("Failed to read device! Error {0}", ctxt.Result);
                return;
            }

            Console.WriteLine("Checking partition Head...");
            if (DeviceDump._be32(wbfssector0, 0) != DeviceDump.wbfsMagic)
            {
                Finding("Incorrect partition magic");
                return;
            }
            if (DeviceDump._be32(wbfssector0, DeviceDump.wbfsHeadHdSecsPos) != hdSecs)
                Finding("Partition total sectors {0}, the device has {1}", DeviceDump._be32(wbfssector0, DeviceDump.wbfsHeadHdSecsPos), hdSecs);
            if (wbfssector0[DeviceDump.wbfsHeadHdSecSz] != hdSecSzS)
                Finding("Partition sector size 2^{0}, the device has 2^{1}", wbfssector0[DeviceDump.wbfsHeadHdSecSz], hdSecSzS);
            if (wbfssector0[DeviceDump.wbfsHeadWbfsSecSz] != wbfsSecSzS)
                Finding("WBFS sector size 2^{0}, the device needs 2^{1}", wbfssector0[DeviceDump.wbfsHeadWbfsSecSz], wbfsSecSzS);

            Console.WriteLine("Checking disc slots...");
            int freePos = (int)(freeblks * hdSectorSize);
            // Holds slot + 1 for each claimed WBFS sector, so 0 means no owner and slot 0 stays
            // distinguishable.
            int[] owner = new int[sectors];
            for (int i = 0; i < maxDiscEntries; i++)
            {
                if (wbfssector0[DeviceDump.wbfsHeadDiscTable + i] == 0)
                    continue;
                // Each slot's block lies blocksize bytes after the previous one, starting after
                // the first hard-disk sector; with 512-byte sectors and blocksize 1024, slot 2
                // starts at (1 + 2 * 2) * 512 = 2560.
                int pos = (int)((1 + i * (blocksize >> hdSecSzS)) * hdSectorSize);
                string name = Encoding.Default.GetString(wbfssector0, pos, 6);
                Console.WriteLine("Disc '{0} - {1}' in slot {2}", name, Encoding.Default.GetString(wbfssector0, pos + 0x20, 0x20).TrimEnd('\0'), i);
                if (DeviceDump._be32(wbfssector0, (uint)(pos + DeviceDump.wiidiscMagicPos)) != DeviceDump.wiidiscMagic)
                    Finding("Disc '{0}': incorrect disc magic", name);
                for (int j = 0; j < sectorsPerDisc; j++)
                {
                    // Big-endian 16-bit entries after the disc header copy; 0 marks a disc sector
                    // that is not stored.
                    UInt16 s = (UInt16)(wbfssector0[pos + DeviceDump.discHeaderCopySize + 2 * j] << 8 | wbfssector0[pos + DeviceDump.discHeaderCopySize + 2 * j + 1]);
                    if (s == 0)
                        continue;
                    if (s >= sectors)
                    {
                        Finding("Disc '{0}': sector {1} lies outside the partition", name, s);
                        continue;
                    }
                    if (!DeviceDump.IsSectorUsed(wbfssector0, freePos, s))
                        Finding("Disc '{0}': sector {1} is marked free", name, s);
                    // The first slot to claim a sector keeps it; each later claim is reported
                    // against that slot.
                    if (owner[s] != 0)
                        Finding("Disc '{0}': sector {1} is also used by slot {2}", name, s, owner[s] - 1);
                    else
                        owner[s] = i + 1;
                }
            }

            Console.WriteLine("Checking free sectors...");
            // Starts at 1, since sector 0 holds the partition header and a table entry of 0 means
            // unused.
            for (UInt16 s = 1; s < sectors; s++)
            {
                if (owner[s] == 0 && DeviceDump.IsSectorUsed(wbfssector0, freePos, s))
                    Finding("Sector {0} is marked used but no disc uses it", s);
            }
        }
    }
}
