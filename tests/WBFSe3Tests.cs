/*
 * Exercises the WBFSe3 engine on drive images. The cases format and query a WBFS partition, load
 * ISO, .wbfs and in-partition discs through WbfsLoader, copy between them, delete a disc, raise
 * hot-swap events and mark FAT drives by serial. CopyLikeFileOp performs every copy: it reads
 * source sectors into unmanaged memory, writes destination sectors as FileOp does, and ends with
 * Consolidate, whose commit flag decides whether the result is kept. FormatE formats E and calls
 * LoadBuiltIn before returning the device, and results are read back with Load or LoadFile and
 * compared with the source image through Images.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using WBFSe3;
using WBFSe3.Formats;
using WBFSe3.IO;
using WBFSe3.Streams;
using WBFSe3.Wbfs;
using Xunit;

namespace WBFSSync.Tests
{
    /// <summary>
    /// The WBFSe3 engine, called as the main window's FileOp and MainWindow call it.
    /// </summary>
    public class WBFSe3Tests
    {
        static WbfsDevice FormatE()
        {
            Images.Drive('E');
            WbfsDevice dev;
            Assert.Equal(WbfsError.Ok, WbfsDevice.Format("E:\\", out dev));
            WbfsLoader.LoadBuiltIn();
            return dev;
        }

        static WbfsFileInfo Load(string file)
        {
            WbfsFileInfo info;
            // The file's own folder is passed as the WbfsPath it is loaded from.
            Assert.Equal(WbfsError.Ok, WbfsLoader.LoadFile(new WbfsPath(Path.GetDirectoryName(file)), file, out info));
            return info;
        }

        /// <summary>
        /// FileOp.CopyFile's sector loop, through the IntPtr sector calls it makes.
        /// </summary>
        static WbfsFileInfo CopyLikeFileOp(WbfsFileInfo src, string destDir, string fileName, bool commit = true)
        {
            WbfsFileInfo dest;
            WbfsStream source, destination;
            // The destination is created as a temporary file modelled on src and becomes final
            // only through Consolidate.
            Assert.Equal(WbfsError.Ok, WbfsLoader.CreateTemporaryFile(destDir, fileName, src, out dest));
            Assert.Equal(WbfsError.Ok, src.OpenRead(out source));
            Assert.Equal(WbfsError.Ok, dest.OpenWrite(out destination));
            WbfsUsage sourceUsage = WbfsHelper.CreateWbfsUsage(src.SectorSize, src.WiiSectorUsage);
            // Both usage maps come from the source's Wii sector usage, each laid out in its own
            // side's sector size, so one pass over destinationUsage covers the whole disc.
            WbfsUsage destinationUsage = WbfsHelper.CreateWbfsUsage(dest.SectorSize, src.WiiSectorUsage);
            // The buffer holds one sector of the larger size. The inner loops step by each side's
            // sector size and stop on equality, so the larger size must be a whole multiple of the
            // smaller. For example, with 32 KiB source and 2 MiB destination sectors, each pass
            // reads 64 source sectors and writes one.
            int bufferCount = Math.Max(src.SectorSize, dest.SectorSize);
            IntPtr buffer = Marshal.AllocHGlobal(bufferCount);
            byte[] nullSector = new byte[bufferCount];
            for (int rs = 0, ws = 0; ws < destinationUsage.Count; )
            {
                // Unused source sectors are not read; their part of the buffer is filled from
                // nullSector so that no earlier data carries over.
                for (int bc = 0; bc != bufferCount; bc += src.SectorSize, rs++)
                    if (sourceUsage[rs])
                        source.ReadSector(rs, buffer, bc);
                    else
                        Marshal.Copy(nullSector, 0, buffer + bc, source.SectorSize);
                // Unused destination sectors get WriteEmptyBlock instead of the buffer's contents.
                for (int wc = 0; wc != bufferCount; wc += dest.SectorSize, ws++)
                    if (destinationUsage[ws])
                        destination.WriteSector(ws, buffer, wc);
                    else
                        destination.WriteEmptyBlock(dest.SectorSize);
            }
            Marshal.FreeHGlobal(buffer);
            source.Close();
            // Passing false for commit discards the temporary result, which the cancelled-copy
            // checks rely on.
            Assert.Equal(WbfsError.Ok, dest.Consolidate(commit));
            return dest;
        }

        [Fact]
        public void FormatThenGetDriveGivesAnEmptyReadyPartition()
        {
            FormatE();
            WbfsDriveInfo drive;
            Assert.Equal(WbfsError.Ok, WbfsDriveInfo.GetDrive("E:\\", out drive));
            Assert.IsType<WbfsDevice>(drive);
            Assert.True(drive.IsReady && drive.IsWbfs && drive.IsValid);
            Assert.Equal(2L << 30, drive.Size);
            // A freshly formatted 2 GiB partition reports 2 MiB used and no discs: every slot name
            // is null.
            Assert.Equal(2L << 20, drive.Used);
            Assert.Equal(drive.Size - drive.Used, drive.Free);
            Assert.All(((WbfsDevice)drive).GetFileNames(), Assert.Null);

            Assert.NotEqual(WbfsError.Ok, WbfsDriveInfo.GetDrive("Q:\\", out drive));
            // A UNC path gives DriveNotFound; for an absent letter the only expectation is that it
            // fails.
            Assert.Equal(WbfsError.DriveNotFound, WbfsDriveInfo.GetDrive("\\\\server\\games\\a.iso", out drive));
        }

        [Fact]
        public void LoadFileReadsEachFormat()
        {
            string dir = Images.Folder("load");
            WbfsDevice dev = FormatE();
            WbfsFileInfo iso = Load(Images.Iso(dir, "RABC01", "First Game"));
            Assert.Equal("RABC01", iso.Code);
            Assert.Equal("First Game", iso.Name);
            // The size is 143432 sectors of Images.Sector bytes each.
            Assert.Equal(143432L * Images.Sector, iso.Size);
            Assert.IsType<WbfsIsoFormat>(iso.Format);
            // The game partition is in use, the update partition is not.
            int[] used = Images.Used(false, false);
            Assert.Equal(used.Length, iso.WiiSectorUsage.CountOnes());
            Assert.All(used, s => Assert.True(iso.WiiSectorUsage[s]));

            // Copying to a .wbfs file keeps the code, the name and the count of used sectors.
            WbfsFileInfo wbfs = Load(CopyLikeFileOp(iso, dir, "[RABC01] First Game.wbfs").FullName);
            Assert.Equal("RABC01", wbfs.Code);
            Assert.Equal("First Game", wbfs.Name);
            Assert.Equal(used.Length, wbfs.WiiSectorUsage.CountOnes());
            // The header primitive of the rename, on the disc inside the .wbfs file.
            Assert.Equal(WbfsError.Ok, wbfs.ChangeHeader("RNEW01", "Renamed"));
            Assert.Equal("Renamed", Load(wbfs.FullName).Name);

            CopyLikeFileOp(iso, "E:\\", "[RABC01] First Game");
            // WbfsPath pairs the device name with its slot names, and Files[0] is the name given
            // to the copy.
            WbfsPath disc = new WbfsPath(dev.Name, dev.GetFileNames());
            Assert.Equal("[RABC01] First Game", disc.Files[0]);
            WbfsFileInfo inPartition;
            Assert.Equal(WbfsError.Ok, WbfsLoader.LoadFile(disc, disc[0], out inPartition));
            Assert.IsType<WbfsPWbfsFormat>(inPartition.Format);
            Assert.Equal("First Game", inPartition.Name);
            Assert.Equal(used.Length, inPartition.WiiSectorUsage.CountOnes());
            // After LoadFile the path's first entry is expected to be null, so the loaded name has
            // been taken out of the list.
            Assert.Null(disc.Files[0]);

            File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a game");
            // A text file matches no format. An ISO cut to 1 MiB is recognised but short, which
            // gives IncompleteData.
            Assert.Equal(WbfsError.FormatNotFound, WbfsLoader.LoadFile(new WbfsPath(dir), Path.Combine(dir, "notes.txt"), out iso));
            string cut = Images.Iso(dir, "RCUT01", "Cut");
            using (FileStream fs = File.OpenWrite(cut))
                fs.SetLength(0x100000);
            Assert.Equal(WbfsError.IncompleteData, WbfsLoader.LoadFile(new WbfsPath(dir), cut, out iso));
        }

        [Fact]
        public void CopiesKeepTheUsedSectors()
        {
            string dir = Images.Folder("copy");
            WbfsDevice dev = FormatE();
            string isoPath = Images.Iso(dir, "RABC01", "First Game");
            WbfsFileInfo iso = Load(isoPath);

            // The chain runs from ISO to partition, from partition to .wbfs and from .wbfs back to
            // ISO, each step through CopyLikeFileOp.
            CopyLikeFileOp(iso, "E:\\", "[RABC01] First Game");
            WbfsPath disc = new WbfsPath(dev.Name, dev.GetFileNames());
            WbfsFileInfo inPartition;
            Assert.Equal(WbfsError.Ok, WbfsLoader.LoadFile(disc, disc[0], out inPartition));
            WbfsFileInfo wbfs = CopyLikeFileOp(inPartition, dir, "[RABC01] First Game.wbfs");
            WbfsFileInfo back = CopyLikeFileOp(Load(wbfs.FullName), Images.Folder("copy-back"), "[RABC01] First Game.iso");

            Assert.Equal(new FileInfo(isoPath).Length, new FileInfo(back.FullName).Length);
            Images.SameSectors(isoPath, back.FullName, Images.Used(false, false));
            // Sector 12 must come back all zeros.
            Assert.Equal(0L, Images.ReadSector(back.FullName, 12).Sum(b => (long)b));

            // A cancelled copy leaves no disc and no file behind.
            long free = dev.Free;
            // commit is false for both a partition target and a folder target.
            CopyLikeFileOp(iso, "E:\\", "[RABC01] First Game", false);
            CopyLikeFileOp(iso, dir, "again.iso", false);
            Assert.Equal(free, dev.Free);
            Assert.Single(dev.GetFileNames(), n => n != null);
            Assert.DoesNotContain(Directory.GetFiles(dir), f => f.Contains("again"));

            // A second copy of the same code is seen as already there.
            WbfsFileInfo second;
            Assert.Equal(WbfsError.Ok, WbfsLoader.CreateTemporaryFile("E:\\", "[RABC01] First Game", iso, out second));
            // Creating the same code again is given slot 0, the index of the existing disc, and
            // not a new slot.
            Assert.Equal(0, dev.GetDiscIndex(second.FileNames.Files[0]));
        }

        [Fact]
        public void DeletingADiscTheWayFileOpDoesFreesItsSpace()
        {
            string dir = Images.Folder("delete");
            WbfsDevice dev = FormatE();
            CopyLikeFileOp(Load(Images.Iso(dir, "RABC01", "First Game")), "E:\\", "[RABC01] First Game");
            WbfsPath disc = new WbfsPath(dev.Name, dev.GetFileNames());
            WbfsFileInfo src;
            Assert.Equal(WbfsError.Ok, WbfsLoader.LoadFile(disc, disc[0], out src));
            long free = dev.Free;

            WbfsDevice disk = src.Drive as WbfsDevice;
            // Locking the device object keeps this multi-step delete apart from other code that
            // locks the same object. The steps run in this order: find the slot, read its sector
            // table, free the sectors, free the slot, then refresh the device and the file info.
            lock (disk)
            {
                int discIndex = disk.GetDiscIndex(src.FileNames[0]);
                ushort[] fileSectors;
                Assert.Equal(WbfsError.Ok, disk.GetDiscSectorTable(out fileSectors, discIndex));
                disk.FreeSectors(fileSectors);
                disk.FreeDiscSlot(discIndex);
                disk.Update();
                src.Update();
            }

            // Free space grows by the file's Size, the file no longer exists and its code is no
            // longer found.
            Assert.Equal(free + src.Size, dev.Free);
            Assert.False(src.Exists);
            Assert.Equal(-1, dev.GetDiscIndex("[RABC01]"));
        }

        [Fact]
        public void HotSwapRaisesInsertedAndRemoved()
        {
            FormatE();
            WbfsDriveInfo inserted = null, removed = null;
            DriveUpdatedDelegate onInsert = (d, e) => inserted = d, onRemove = (d, e) => removed = d;
            HotSwap.DeviceInserted += onInsert;
            HotSwap.DeviceRemoved += onRemove;
            // The 18 bytes form a volume message: its size at offset 0, a type of 2 at offset 4,
            // and at offset 12 a unit mask with bit 'E' - 'A' = 4 set, which names drive E.
            IntPtr volume = Marshal.AllocHGlobal(18);
            try
            {
                Marshal.WriteInt32(volume, 0, 18);
                Marshal.WriteInt32(volume, 4, 2);
                Marshal.WriteInt32(volume, 12, 1 << ('E' - 'A'));
                bool handled = false;
                // wParam 0x8000 is expected to raise DeviceInserted for E. 0x8004 then raises
                // DeviceRemoved for the same WbfsDriveInfo object, which then reads as not ready.
                HotSwap.HandleDeviceEvent(IntPtr.Zero, 0x219, new IntPtr(0x8000), volume, ref handled);
                Assert.Equal("E:\\", inserted.Name);
                Assert.True(inserted.IsWbfs);
                HotSwap.HandleDeviceEvent(IntPtr.Zero, 0x219, new IntPtr(0x8004), volume, ref handled);
                Assert.Same(inserted, removed);
                Assert.False(removed.IsReady);
            }
            finally
            {
                Marshal.FreeHGlobal(volume);
                HotSwap.DeviceInserted -= onInsert;
                HotSwap.DeviceRemoved -= onRemove;
            }
        }

        [Fact]
        public void FatWbfsIsKeptBySerial()
        {
            // A folder named F under Images.Drives appears as drive F:\, ready but not WBFS and
            // without large-file support.
            Directory.CreateDirectory(Path.Combine(Images.Drives, "F"));
            WbfsDriveInfo drive;
            Assert.Equal(WbfsError.Ok, WbfsDriveInfo.GetDrive("F:\\", out drive));
            Assert.True(drive.IsReady);
            Assert.False(drive.IsWbfs);
            Assert.False(drive.LargeFiles);
            // Setting IsFatWbfs adds the drive's serial to the stored list, and clearing it
            // removes the serial again.
            drive.IsFatWbfs = true;
            Assert.Contains(drive.Serial, WbfsDriveInfo.GetFatWbfsSNs());
            Assert.True(drive.IsFatWbfs);
            drive.IsFatWbfs = false;
            Assert.DoesNotContain(drive.Serial, WbfsDriveInfo.GetFatWbfsSNs());

            // A game copied to F:\ the way FileOp copies it lands in the drive's folder and loads back.
            WbfsLoader.LoadBuiltIn();
            // A copy to F:\ lands as a plain file in that folder and is the only entry WbfsPath
            // lists there.
            CopyLikeFileOp(Load(Images.Iso(Images.Folder("fat"), "RABC01", "First Game")), "F:\\", "[RABC01] First Game.wbfs");
            Assert.True(File.Exists(Path.Combine(Images.Drives, "F", "[RABC01] First Game.wbfs")));
            WbfsPath games = new WbfsPath("F:\\");
            Assert.Equal(new[] { "[RABC01] First Game.wbfs" }, games.Files);
            WbfsFileInfo back;
            Assert.Equal(WbfsError.Ok, WbfsLoader.LoadFile(games, games[0], out back));
            Assert.Equal("First Game", back.Name);
        }
    }
}
