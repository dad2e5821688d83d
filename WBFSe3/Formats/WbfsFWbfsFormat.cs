/*
 * Reads and writes a .wbfs file by opening it as a one-disc WBFS partition through WbfsDevice.
 * Load opens the file read-only, takes its first used slot, records the file's length and write
 * time, and closes the device again. Writing goes through a temporary file: CreateTemporary
 * estimates its size from the disc's Wii sector map, OpenWrite creates a partition file at
 * temporaryPath and reserves a slot and sector table that the returned stream fills, and
 * Consolidate commits that table, closes the device and renames or deletes the file through
 * Finish. OpenRead and ChangeHeader each reopen the file by name.
 */
namespace WBFSe3.Formats
{
    #region Using directives

    using System.IO;

    using WBFSe3.IO;
    using WBFSe3.Streams;
    using WBFSe3.Wbfs;

    #endregion Using directives

    /// <summary>
    /// A .wbfs file, for FAT drives: a WBFS partition in a file holding one disc, its sectors
    /// stored one after the other, so the file is as long as the disc's used sectors.
    /// </summary>
    public class WbfsFWbfsFormat : WbfsFormat
    {
        internal static readonly WbfsFWbfsFormat Instance = new WbfsFWbfsFormat();

        private const int FileSectorSize = 1 << 21;

        public override string Name
        {
            get { return "WBFS file"; }
        }

        public override string Extension
        {
            get { return ".wbfs"; }
        }

        internal override WbfsError Load(WbfsPath dir, string file, out WbfsFileInfo info)
        {
            info = null;
            WbfsDevice dev;
            WbfsError rc = WbfsDevice.Open(file, FileAccess.Read, true, out dev);
            if (rc != WbfsError.Ok)
                return rc == WbfsError.WbfsMagic ? WbfsError.FormatNotFound : rc;
            try
            {
                int[] slots = dev.GetDiscIndexes();
                if (slots.Length == 0)
                    return WbfsError.FormatNotFound;
                // Only the first used slot is read; FileNames names the image by the file alone.
                if ((rc = dev.LoadDisc(slots[0], this, FileNames(dir.Path, file), out info)) != WbfsError.Ok)
                    return rc;
            }
            finally
            {
                dev.Close();
            }
            // The device was closed in the finally block, so info must not keep it; the drive is
            // cleared too and is looked up again by the Drive property when first asked for.
            info.device = null;
            info.drive = null;
            // Size is the file's length on disk, not the disc's own size.
            info.size = new FileInfo(file).Length;
            info.stamp = File.GetLastWriteTimeUtc(file);
            return WbfsError.Ok;
        }

        internal override WbfsError CreateTemporary(string dir, string fileName, WbfsFileInfo source, out WbfsFileInfo dest)
        {
            // The Wii sector map is regrouped into 2,097,152-byte sectors and the used ones are
            // counted; one sector is added, so 5 used sectors give 6 × 2,097,152 = 12,582,912
            // bytes.
            int sectors = WbfsHelper.CreateWbfsUsage(FileSectorSize, source.WiiSectorUsage).CountOnes();
            dest = new WbfsFileInfo(this, new WbfsPath(dir, new string[] { fileName }), source.Code, source.Name,
                (long)(sectors + 1) * FileSectorSize, FileSectorSize, source.WiiSectorUsage, true);
            dest.temporaryPath = dest.FullName + ".tmp";
            return WbfsError.Ok;
        }

        internal override WbfsError OpenRead(WbfsFileInfo info, out WbfsStream stream)
        {
            stream = null;
            WbfsDevice dev;
            ushort[] table;
            WbfsError rc = WbfsDevice.Open(info.FullName, FileAccess.Read, true, out dev);
            if (rc != WbfsError.Ok)
                return rc;
            if ((rc = dev.GetDiscSectorTable(out table, info.discIndex)) != WbfsError.Ok)
            {
                dev.Close();
                return rc;
            }
            // On success the device stays open with the stream; it is closed here only when the
            // sector table can't be read.
            stream = new WbfsDiscStream(dev, table, true);
            return WbfsError.Ok;
        }

        internal override WbfsError OpenWrite(WbfsFileInfo info, out WbfsStream stream)
        {
            stream = null;
            WbfsDevice dev;
            WbfsError rc = WbfsDevice.CreatePartitionFile(info.temporaryPath, out dev);
            if (rc != WbfsError.Ok)
                return rc;
            info.device = dev;
            // The slot and table are kept on info because Consolidate commits exactly these to the
            // partition file.
            info.discIndex = info.device.ReserveSlot();
            info.sectorTable = new ushort[info.device.DiscSectors];
            stream = info.writer = new WbfsDiscStream(info.device, info.sectorTable, false);
            return WbfsError.Ok;
        }

        internal override WbfsError Consolidate(WbfsFileInfo info, bool commit)
        {
            // Without commit the table is not written; Finish then deletes the temporary file
            // instead of moving it to its final name.
            WbfsError rc = commit ? info.device.CommitDisc(info.discIndex, info.sectorTable) : WbfsError.Ok;
            info.device.Close();
            info.device = null;
            info.writer = null;
            Finish(info, commit && rc == WbfsError.Ok);
            if (commit && rc == WbfsError.Ok)
                info.size = new FileInfo(info.FullName).Length;
            return rc;
        }

        internal override WbfsError ChangeHeader(WbfsFileInfo info, string code, string title)
        {
            WbfsDevice dev;
            ushort[] table;
            // The file is opened for writing, and the disc's sector table is read first because
            // ChangeDiscHeader needs it.
            WbfsError rc = WbfsDevice.Open(info.FullName, FileAccess.ReadWrite, true, out dev);
            if (rc != WbfsError.Ok)
                return rc;
            if ((rc = dev.GetDiscSectorTable(out table, info.discIndex)) == WbfsError.Ok)
                rc = dev.ChangeDiscHeader(info.discIndex, table, code, title);
            dev.Close();
            return rc;
        }
    }
}
