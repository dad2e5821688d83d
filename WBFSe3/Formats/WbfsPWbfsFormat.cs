/*
 * Stores a disc as a slot of a mounted WBFS partition, found through WbfsDriveInfo.GetDrive; a
 * drive that is not a WbfsDevice gives FormatNotFound. Nothing goes through a temporary file:
 * CreateTemporary asks the device for a new disc entry, OpenWrite reserves a slot and an empty
 * sector table that the stream fills, and Consolidate either commits the table and counts the
 * stored sectors or drops the slot and its sectors. Update and Delete look the disc up again on
 * the device by its slot.
 */
namespace WBFSe3.Formats
{
    #region Using directives

    using WBFSe3.IO;
    using WBFSe3.Streams;
    using WBFSe3.Wbfs;

    #endregion Using directives

    /// <summary>
    /// A disc inside a WBFS partition. It has no file of its own, so no extension; its name in
    /// the partition is "[CODE] Title".
    /// </summary>
    public class WbfsPWbfsFormat : WbfsFormat
    {
        internal static readonly WbfsPWbfsFormat Instance = new WbfsPWbfsFormat();

        public override string Name
        {
            get { return "WBFS partition"; }
        }

        public override string Extension
        {
            get { return string.Empty; }
        }

        internal override WbfsError Load(WbfsPath dir, string file, out WbfsFileInfo info)
        {
            info = null;
            WbfsDevice dev = GetDevice(dir.Path);
            if (dev == null)
                return WbfsError.FormatNotFound;
            int slot = dev.GetDiscIndex(file);
            // A negative slot means the partition has no such entry; the disc is loaded with no
            // file names of its own.
            return slot < 0 ? WbfsError.DiscNotFound : dev.LoadDisc(slot, this, null, out info);
        }

        internal override WbfsError CreateTemporary(string dir, string fileName, WbfsFileInfo source, out WbfsFileInfo dest)
        {
            dest = null;
            WbfsDevice dev = GetDevice(dir);
            return dev == null ? WbfsError.FormatNotFound : dev.CreateDisc(source.Code, source.Name, source.WiiSectorUsage, out dest);
        }

        internal override WbfsError OpenRead(WbfsFileInfo info, out WbfsStream stream)
        {
            // The stream is built over the device and sector table already held by info, so
            // nothing is opened here.
            stream = new WbfsDiscStream(info.device, info.sectorTable, false);
            return WbfsError.Ok;
        }

        internal override WbfsError OpenWrite(WbfsFileInfo info, out WbfsStream stream)
        {
            stream = null;
            // A negative slot means the partition has no free slot, reported as DiskFull.
            if ((info.discIndex = info.device.ReserveSlot()) < 0)
                return WbfsError.DiskFull;
            info.sectorTable = new ushort[info.device.DiscSectors];
            stream = info.writer = new WbfsDiscStream(info.device, info.sectorTable, false);
            return WbfsError.Ok;
        }

        internal override WbfsError Consolidate(WbfsFileInfo info, bool commit)
        {
            WbfsError rc = WbfsError.Ok;
            // After a successful commit the size is the number of nonzero table entries times the
            // device's sector size; for example 300 entries give 300 × WbfsSectorSize bytes.
            if (commit && (rc = info.device.CommitDisc(info.discIndex, info.sectorTable)) == WbfsError.Ok)
            {
                int stored = 0;
                foreach (ushort s in info.sectorTable)
                    if (s != 0)
                        stored++;
                info.size = (long)stored * info.device.WbfsSectorSize;
            }
            else
            {
                // This path runs both when commit is false and when CommitDisc fails; in the
                // second case the commit error is still returned.
                info.device.DropDisc(info.discIndex, info.sectorTable);
                info.exists = false;
            }
            info.writer = null;
            return rc;
        }

        internal override WbfsError Update(WbfsFileInfo info)
        {
            ushort[] table = null;
            // The disc counts as present only if its code still leads to the same slot and that
            // slot's table can be read; the cached table is then replaced.
            info.exists = info.device.GetDiscIndex("[" + info.code + "]") == info.discIndex
                && info.device.GetDiscSectorTable(out table, info.discIndex) == WbfsError.Ok;
            if (info.exists)
                info.sectorTable = table;
            return info.exists ? WbfsError.Ok : WbfsError.DiscNotFound;
        }

        internal override void Delete(WbfsFileInfo info)
        {
            // Locking the device serializes this with other code that locks the same object;
            // sectors are freed before the slot, and if the table can't be read nothing is freed.
            lock (info.device)
            {
                ushort[] table;
                if (info.device.GetDiscSectorTable(out table, info.discIndex) == WbfsError.Ok)
                {
                    info.device.FreeSectors(table);
                    info.device.FreeDiscSlot(info.discIndex);
                }
            }
        }

        internal override WbfsError ChangeHeader(WbfsFileInfo info, string code, string title)
        {
            // Uses the sector table cached at load or by the last Update.
            return info.device.ChangeDiscHeader(info.discIndex, info.sectorTable, code, title);
        }

        private static WbfsDevice GetDevice(string path)
        {
            WbfsDriveInfo drive;
            // The result of GetDrive is ignored; the as-cast yields null for a missing drive or
            // one that is not a WbfsDevice.
            WbfsDriveInfo.GetDrive(path, out drive);
            return drive as WbfsDevice;
        }
    }
}
