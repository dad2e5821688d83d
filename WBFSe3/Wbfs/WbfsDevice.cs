namespace WBFSe3.Wbfs
{
    #region Using directives

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;

    using WBFSe3.Formats;
    using WBFSe3.IO;
    using WBFSe3.Native;
    using WBFSe3.Streams;

    #endregion Using directives

    /// <summary>
    /// A WBFS partition, on a raw volume that Windows does not recognise ("E:\") or in an image
    /// file given by its path. Sector 0 holds the header ("WBFS", the disk sector count, the
    /// sector sizes and the disc table) and the free-sector map at its end; each used disc slot
    /// holds a disc header copy and the table of the WBFS sectors that store the disc.
    /// </summary>
    public class WbfsDevice : WbfsDriveInfo
    {
        #region Private Constants

        private const uint Magic = 0x57424653;
        private const int HeadDiscTable = 12;
        private const int FileHdSectorShift = 9;

        /// <summary>
        /// Size of the partition held by a .wbfs file: room for every block of a double layer
        /// disc at 2 MiB a WBFS sector, a multiple of 32 sectors so the free map covers them all.
        /// </summary>
        private const uint FileHdSectors = 4512u << (21 - FileHdSectorShift);

        #endregion Private Constants

        #region Private Instance Members

        private IntPtr handle;
        private bool force;
        private int hdSectorSize;
        private int wbfsSectorSize;
        private int wbfsSectors;
        private int discSectors;
        private int discInfoSize;
        private int maxDiscs;
        private long freeMapPosition;
        private byte[] head;
        private byte[] freeMap;

        /// <summary>
        /// Slots of discs being written, taken from the free slots until they are committed.
        /// </summary>
        private readonly HashSet<int> reserved = new HashSet<int>();

        #endregion Private Instance Members

        private WbfsDevice(IntPtr handle, string name)
        {
            this.handle = handle;
            this.name = name;
        }

        #region Public Properties

        /// <summary>
        /// Gets the WBFS sector size in bytes.
        /// </summary>
        public int WbfsSectorSize
        {
            get { return wbfsSectorSize; }
        }

        /// <summary>
        /// Gets the number of WBFS sectors a disc's sector table has.
        /// </summary>
        internal int DiscSectors
        {
            get { return discSectors; }
        }

        #endregion Public Properties

        #region Public Static Members

        /// <summary>
        /// Opens a WBFS partition. force opens one whose header disagrees with the device size.
        /// </summary>
        public static WbfsError Open(string driveName, FileAccess access, bool force, out WbfsDevice dev)
        {
            dev = null;
            uint mode = (access & FileAccess.Read) != 0 ? WbfsNative.GENERIC_READ : 0;
            if ((access & FileAccess.Write) != 0)
                mode |= WbfsNative.GENERIC_WRITE;
            IntPtr h = WbfsNative.CreateFile(GetDevicePath(driveName), mode, 3, IntPtr.Zero, WbfsNative.OPEN_EXISTING, 0, IntPtr.Zero);
            if (h == WbfsNative.INVALID_HANDLE_VALUE)
                return (WbfsError)Marshal.GetLastWin32Error();

            WbfsDevice d = new WbfsDevice(h, IsDriveRoot(driveName) ? char.ToUpper(driveName[0]) + ":\\" : driveName);
            d.force = force;
            WbfsError rc = d.ReadHead();
            if (rc != WbfsError.Ok)
            {
                WbfsNative.CloseHandle(h);
                return rc;
            }
            if (IsDriveRoot(driveName))
                d.ParseType();
            d.isWbfs = true;
            d.isReady = true;
            d.largeFiles = true;
            d.label = string.Empty;
            dev = d;
            return WbfsError.Ok;
        }

        /// <summary>
        /// Writes an empty WBFS partition over the whole device and opens it. A drive that was
        /// already cached is replaced by the new device.
        /// </summary>
        public static WbfsError Format(string driveName, out WbfsDevice dev)
        {
            dev = null;
            WbfsDriveInfo cached = null;
            bool isCached = IsDriveRoot(driveName) && GetDrive(driveName, out cached) == WbfsError.Ok;
            if (cached is WbfsDevice)
                cached.Close();

            IntPtr h = WbfsNative.CreateFile(GetDevicePath(driveName), WbfsNative.GENERIC_READ | WbfsNative.GENERIC_WRITE, 3, IntPtr.Zero, WbfsNative.OPEN_EXISTING, 0, IntPtr.Zero);
            if (h == WbfsNative.INVALID_HANDLE_VALUE)
                return (WbfsError)Marshal.GetLastWin32Error();
            // Windows writes over a volume's file system only once it is locked and dismounted.
            int returned;
            if (IsDriveRoot(driveName)
                && !(WbfsNative.DeviceIoControl(h, WbfsNative.FSCTL_LOCK_VOLUME, IntPtr.Zero, 0, null, 0, out returned, IntPtr.Zero)
                && WbfsNative.DeviceIoControl(h, WbfsNative.FSCTL_DISMOUNT_VOLUME, IntPtr.Zero, 0, null, 0, out returned, IntPtr.Zero)))
            {
                WbfsError error = (WbfsError)Marshal.GetLastWin32Error();
                WbfsNative.CloseHandle(h);
                return error;
            }
            int sectorSize;
            long length;
            WbfsDevice d = new WbfsDevice(h, driveName);
            d.GetGeometry(out sectorSize, out length);
            WbfsError rc = d.WriteEmptyPartition((uint)(length / sectorSize), Shift(sectorSize));
            WbfsNative.CloseHandle(h);
            if (rc == WbfsError.Ok && (rc = Open(driveName, FileAccess.ReadWrite, false, out dev)) == WbfsError.Ok && isCached)
                UpdateDrive(dev);
            return rc;
        }

        #endregion Public Static Members

        #region Internal Static Members

        /// <summary>
        /// Creates a file holding an empty WBFS partition of the .wbfs layout and opens it.
        /// </summary>
        internal static WbfsError CreatePartitionFile(string path, out WbfsDevice dev)
        {
            dev = null;
            IntPtr h = WbfsNative.CreateFile(path, WbfsNative.GENERIC_READ | WbfsNative.GENERIC_WRITE, 3, IntPtr.Zero, 2 /* CREATE_ALWAYS */, 0, IntPtr.Zero);
            if (h == WbfsNative.INVALID_HANDLE_VALUE)
                return (WbfsError)Marshal.GetLastWin32Error();
            WbfsDevice d = new WbfsDevice(h, path);
            d.force = true;
            WbfsError rc = d.WriteEmptyPartition(FileHdSectors, FileHdSectorShift);
            if (rc == WbfsError.Ok)
                rc = d.ReadHead();
            if (rc != WbfsError.Ok)
            {
                WbfsNative.CloseHandle(h);
                return rc;
            }
            d.isWbfs = d.isReady = true;
            dev = d;
            return WbfsError.Ok;
        }

        internal static bool IsDriveRoot(string name)
        {
            return name.Length >= 2 && name.Length <= 3 && char.IsLetter(name[0]) && name[1] == ':'
                && (name.Length == 2 || name[2] == '\\' || name[2] == '/');
        }

        #endregion Internal Static Members

        #region Public Instance Members: disc table

        /// <summary>
        /// Gets the used disc slots, from the disc table.
        /// </summary>
        public int[] GetDiscIndexes()
        {
            lock (this)
                return Enumerable.Range(0, maxDiscs).Where(i => head[HeadDiscTable + i] != 0).ToArray();
        }

        /// <summary>
        /// Gets the "[CODE] Title" name of the disc in each slot, null for a free slot.
        /// </summary>
        public string[] GetFileNames()
        {
            lock (this)
            {
                string[] names = new string[maxDiscs];
                byte[] header = new byte[hdSectorSize];
                foreach (int i in GetDiscIndexes())
                    if (ReadAt(SlotPosition(i), header) == WbfsError.Ok)
                        names[i] = WbfsHelper.GetDiscFileName(WbfsHelper.GetCode(header), WbfsHelper.GetTitle(header));
                return names;
            }
        }

        /// <summary>
        /// Gets the slot of the disc whose code is the one in brackets in the file name, or -1.
        /// </summary>
        public int GetDiscIndex(string fileName)
        {
            int open = fileName.IndexOf('[');
            int close = open < 0 ? -1 : fileName.IndexOf(']', open);
            if (close < 0)
                return -1;
            string code = fileName.Substring(open + 1, close - open - 1);
            lock (this)
            {
                byte[] header = new byte[hdSectorSize];
                foreach (int i in GetDiscIndexes())
                    if (ReadAt(SlotPosition(i), header) == WbfsError.Ok && WbfsHelper.GetCode(header) == code)
                        return i;
            }
            return -1;
        }

        /// <summary>
        /// Gets the WBFS sector that stores each WBFS-sized block of a disc, 0 for none.
        /// </summary>
        public WbfsError GetDiscSectorTable(out ushort[] sectors, int discIndex)
        {
            sectors = null;
            byte[] info = new byte[discInfoSize];
            lock (this)
            {
                if (discIndex < 0 || discIndex >= maxDiscs || head[HeadDiscTable + discIndex] == 0)
                    return WbfsError.DiscNotFound;
                WbfsError rc = ReadAt(SlotPosition(discIndex), info);
                if (rc != WbfsError.Ok)
                    return rc;
            }
            sectors = new ushort[discSectors];
            for (int j = 0; j < discSectors; j++)
                sectors[j] = (ushort)(info[WbfsHelper.DiscHeaderSize + 2 * j] << 8 | info[WbfsHelper.DiscHeaderSize + 2 * j + 1]);
            return WbfsError.Ok;
        }

        /// <summary>
        /// Marks the given WBFS sectors free.
        /// </summary>
        public void FreeSectors(ushort[] sectors)
        {
            lock (this)
            {
                foreach (ushort s in sectors)
                    if (s != 0)
                        SetFree(s, true);
                Check(WriteAt(freeMapPosition, freeMap));
            }
        }

        /// <summary>
        /// Marks a disc slot free in the disc table.
        /// </summary>
        public void FreeDiscSlot(int discIndex)
        {
            lock (this)
            {
                head[HeadDiscTable + discIndex] = 0;
                Check(WriteAt(0, head));
            }
        }

        /// <summary>
        /// Loads the disc of a slot.
        /// </summary>
        public WbfsError LoadDisc(int discIndex, out WbfsFileInfo info)
        {
            return LoadDisc(discIndex, WbfsPWbfsFormat.Instance, null, out info);
        }

        /// <summary>
        /// Creates a temporary disc holding the given Wii sectors, written through OpenWrite and
        /// added to the disc table by Consolidate(true).
        /// </summary>
        public WbfsError CreateDisc(string code, string title, WbfsUsage wiiSectorUsage, out WbfsFileInfo dest)
        {
            WbfsUsage blocks = WbfsHelper.CreateWbfsUsage(wbfsSectorSize, wiiSectorUsage);
            dest = new WbfsFileInfo(WbfsPWbfsFormat.Instance, new WbfsPath(name, new string[] { WbfsHelper.GetDiscFileName(code, title) }),
                code, title, (long)blocks.CountOnes() * wbfsSectorSize, wbfsSectorSize, wiiSectorUsage, true);
            dest.device = this;
            dest.drive = this;
            return WbfsError.Ok;
        }

        #endregion Public Instance Members: disc table

        #region Internal Instance Members: discs

        internal WbfsError LoadDisc(int discIndex, WbfsFormat format, WbfsPath fileNames, out WbfsFileInfo info)
        {
            info = null;
            ushort[] table;
            WbfsError rc = GetDiscSectorTable(out table, discIndex);
            if (rc != WbfsError.Ok)
                return rc;

            WbfsUsage usage;
            byte[] header = new byte[WbfsHelper.DiscHeaderSize];
            using (WbfsDiscStream s = new WbfsDiscStream(this, table, false))
            {
                if ((rc = WbfsHelper.CreateWiiUsage(s, t => true, out usage)) != WbfsError.Ok)
                    return rc;
                WbfsHelper.ReadAt(s, 0, header);
            }
            // Only sectors whose block is stored are in use.
            int ratio = wbfsSectorSize / WbfsHelper.WiiSectorSize;
            int stored = 0;
            for (int i = 0; i < usage.Count; i++)
                if (usage[i] && table[i / ratio] == 0)
                    usage[i] = false;
            foreach (ushort s in table)
                if (s != 0)
                    stored++;

            string code = WbfsHelper.GetCode(header), title = WbfsHelper.GetTitle(header);
            info = new WbfsFileInfo(format, fileNames ?? new WbfsPath(name, new string[] { WbfsHelper.GetDiscFileName(code, title) }),
                code, title, (long)stored * wbfsSectorSize, wbfsSectorSize, usage, false);
            info.device = this;
            info.drive = this;
            info.discIndex = discIndex;
            info.sectorTable = table;
            return WbfsError.Ok;
        }

        /// <summary>
        /// Takes a free disc slot for a disc being written, -1 when there is none.
        /// </summary>
        internal int ReserveSlot()
        {
            lock (this)
            {
                for (int i = 0; i < maxDiscs; i++)
                    if (head[HeadDiscTable + i] == 0 && reserved.Add(i))
                        return i;
            }
            return -1;
        }

        /// <summary>
        /// Writes a disc's slot, its header copy taken from its first stored block, and marks it
        /// used.
        /// </summary>
        internal WbfsError CommitDisc(int discIndex, ushort[] table)
        {
            byte[] info = new byte[discInfoSize];
            lock (this)
            {
                byte[] first = new byte[hdSectorSize];
                WbfsError rc = table[0] == 0 ? WbfsError.DiscMagic : ReadAt((long)table[0] * wbfsSectorSize, first);
                if (rc != WbfsError.Ok)
                    return rc;
                Array.Copy(first, info, WbfsHelper.DiscHeaderSize);
                for (int j = 0; j < table.Length; j++)
                {
                    info[WbfsHelper.DiscHeaderSize + 2 * j] = (byte)(table[j] >> 8);
                    info[WbfsHelper.DiscHeaderSize + 2 * j + 1] = (byte)table[j];
                }
                if ((rc = WriteAt(SlotPosition(discIndex), info)) != WbfsError.Ok)
                    return rc;
                head[HeadDiscTable + discIndex] = 1;
                reserved.Remove(discIndex);
                return WriteAt(0, head);
            }
        }

        /// <summary>
        /// Gives back the slot and the sectors of a disc that was not committed.
        /// </summary>
        internal void DropDisc(int discIndex, ushort[] table)
        {
            lock (this)
            {
                FreeSectors(table);
                reserved.Remove(discIndex);
            }
        }

        /// <summary>
        /// Writes a code and a title into both copies of a disc's header: its slot and its first
        /// stored block.
        /// </summary>
        internal WbfsError ChangeDiscHeader(int discIndex, ushort[] table, string code, string title)
        {
            byte[] sector = new byte[hdSectorSize];
            lock (this)
            {
                foreach (long position in new long[] { SlotPosition(discIndex), (long)table[0] * wbfsSectorSize })
                {
                    WbfsError rc = ReadAt(position, sector);
                    if (rc == WbfsError.Ok)
                    {
                        WbfsHelper.SetCodeAndTitle(sector, code, title);
                        rc = WriteAt(position, sector);
                    }
                    if (rc != WbfsError.Ok)
                        return rc;
                }
            }
            return WbfsError.Ok;
        }

        /// <summary>
        /// Takes the first free WBFS sector and records it on the device at once, so a re-read
        /// of the map never hands it out twice. Returns 0 when the partition is full.
        /// </summary>
        internal ushort AllocSector()
        {
            lock (this)
            {
                for (int s = 1; s < wbfsSectors; s++)
                {
                    if (IsFree(s))
                    {
                        SetFree(s, false);
                        Check(WriteAt(freeMapPosition, freeMap));
                        return (ushort)s;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Reads bytes from any position, through the disk sectors that hold them.
        /// </summary>
        internal void Read(long position, byte[] buffer, int offset, int count)
        {
            long start = position & ~(long)(hdSectorSize - 1);
            byte[] data = new byte[Align((int)(position - start) + count)];
            Check(ReadAt(start, data));
            Array.Copy(data, position - start, buffer, offset, count);
        }

        internal void ReadSector(int sector, byte[] buffer, int offset)
        {
            byte[] data = offset == 0 && buffer.Length == wbfsSectorSize ? buffer : new byte[wbfsSectorSize];
            Check(ReadAt((long)sector * wbfsSectorSize, data));
            if (data != buffer)
                Array.Copy(data, 0, buffer, offset, wbfsSectorSize);
        }

        internal void WriteSector(int sector, byte[] buffer, int offset)
        {
            byte[] data = buffer;
            if (offset != 0 || buffer.Length != wbfsSectorSize)
            {
                data = new byte[wbfsSectorSize];
                Array.Copy(buffer, offset, data, 0, wbfsSectorSize);
            }
            Check(WriteAt((long)sector * wbfsSectorSize, data));
        }

        #endregion Internal Instance Members: discs

        #region Overrides

        /// <summary>
        /// Size, used and free come from the partition's free-sector map.
        /// </summary>
        protected override int ParseSpace()
        {
            int freeSectors = 0;
            for (int s = 1; s < wbfsSectors; s++)
                if (IsFree(s))
                    freeSectors++;
            size = (long)wbfsSectors * wbfsSectorSize;
            free = (long)freeSectors * wbfsSectorSize;
            used = size - free;
            return 0;
        }

        /// <summary>
        /// Re-reads the header and the free-sector map.
        /// </summary>
        public override WbfsError Update()
        {
            WbfsError rc;
            lock (this)
            {
                rc = handle == IntPtr.Zero ? WbfsError.DriveNotFound : ReadHead();
                isReady = rc == WbfsError.Ok;
            }
            OnDriveUpdated(rc);
            return rc;
        }

        public override WbfsError Close()
        {
            lock (this)
            {
                if (handle != IntPtr.Zero)
                    WbfsNative.CloseHandle(handle);
                handle = IntPtr.Zero;
                isReady = false;
            }
            return WbfsError.Ok;
        }

        #endregion Overrides

        #region Private Instance Members

        private static string GetDevicePath(string driveName)
        {
            return IsDriveRoot(driveName) ? @"\\.\" + char.ToUpper(driveName[0]) + ":" : driveName;
        }

        private static int Shift(long size)
        {
            int shift = 0;
            while ((1L << shift) < size)
                shift++;
            return shift;
        }

        private static void Check(WbfsError rc)
        {
            if (rc != WbfsError.Ok)
                throw new WbfsIOException((int)rc);
        }

        /// <summary>
        /// The free map is made of big-endian 32-bit words; sector s is bit (s - 1) % 32 of word
        /// (s - 1) / 32.
        /// </summary>
        private bool IsFree(int s)
        {
            return (freeMap[(s - 1) / 32 * 4 + 3 - (s - 1) % 32 / 8] & (1 << ((s - 1) % 8))) != 0;
        }

        private void SetFree(int s, bool free)
        {
            int i = (s - 1) / 32 * 4 + 3 - (s - 1) % 32 / 8;
            freeMap[i] = (byte)(free ? freeMap[i] | 1 << ((s - 1) % 8) : freeMap[i] & ~(1 << ((s - 1) % 8)));
        }

        private long SlotPosition(int discIndex)
        {
            return (long)hdSectorSize * (1 + discIndex * (discInfoSize / hdSectorSize));
        }

        private int Align(int size)
        {
            return (size + hdSectorSize - 1) & ~(hdSectorSize - 1);
        }

        /// <summary>
        /// Works out the layout from the disk sector count and the two sector sizes.
        /// </summary>
        private void Layout(uint hdSectors, int hdShift, int wbfsShift)
        {
            hdSectorSize = 1 << hdShift;
            wbfsSectorSize = 1 << wbfsShift;
            long wiiSectors = ((long)hdSectors << hdShift) / WbfsHelper.WiiSectorSize;
            wbfsSectors = (int)(wiiSectors >> (wbfsShift - 15));
            discSectors = WbfsHelper.WiiSectorsDoubleLayer >> (wbfsShift - 15);
            discInfoSize = Align(WbfsHelper.DiscHeaderSize + discSectors * 2);
            int freeMapLba = (wbfsSectorSize - wbfsSectors / 8) >> hdShift;
            freeMapPosition = (long)freeMapLba << hdShift;
            freeMap = new byte[Align(wbfsSectors / 8)];
            maxDiscs = Math.Min((freeMapLba - 1) / (discInfoSize >> hdShift), hdSectorSize - HeadDiscTable);
        }

        /// <summary>
        /// Reads and checks the header, then reads the free-sector map.
        /// </summary>
        private WbfsError ReadHead()
        {
            int sectorSize;
            long length;
            GetGeometry(out sectorSize, out length);
            byte[] h = new byte[sectorSize];
            WbfsError rc = ReadAt(0, h);
            if (rc != WbfsError.Ok)
                return rc;
            if (WbfsHelper.Be32(h, 0) != Magic)
                return WbfsError.WbfsMagic;
            uint hdSectors = WbfsHelper.Be32(h, 4);
            if (!force && 1 << h[8] != sectorSize)
                return WbfsError.SectorSizeMismatch;
            if (!force && hdSectors != length / sectorSize)
                return WbfsError.SectorCountMismatch;
            Layout(hdSectors, h[8], h[9]);
            if (h.Length != hdSectorSize)
            {
                h = new byte[hdSectorSize];
                if ((rc = ReadAt(0, h)) != WbfsError.Ok)
                    return rc;
            }
            head = h;
            return ReadAt(freeMapPosition, freeMap);
        }

        /// <summary>
        /// Writes WBFS sector 0 of an empty partition: the header, no discs, every sector free.
        /// The WBFS sector size is the smallest 2^(15+n), n = 6..10, for which the partition's Wii
        /// sectors are fewer than 2^(16+n).
        /// </summary>
        private WbfsError WriteEmptyPartition(uint hdSectors, int hdShift)
        {
            long wiiSectors = ((long)hdSectors << hdShift) / WbfsHelper.WiiSectorSize;
            int n = 6;
            while (n < 10 && wiiSectors >= 1L << (16 + n))
                n++;
            Layout(hdSectors, hdShift, n + 15);
            byte[] sector0 = new byte[wbfsSectorSize];
            WbfsHelper.SetBe32(sector0, 0, Magic);
            WbfsHelper.SetBe32(sector0, 4, hdSectors);
            sector0[8] = (byte)hdShift;
            sector0[9] = (byte)(n + 15);
            for (int s = 1; s < wbfsSectors; s++)
                SetFree(s, true);
            freeMap.CopyTo(sector0, freeMapPosition);
            return WriteAt(0, sector0);
        }

        /// <summary>
        /// Gets the disk sector size and the partition length; a plain file has 512-byte sectors
        /// and its own length.
        /// </summary>
        private void GetGeometry(out int sectorSize, out long length)
        {
            byte[] geometry = new byte[24], partition = new byte[32];
            int returned;
            if (WbfsNative.DeviceIoControl(handle, WbfsNative.IOCTL_DISK_GET_DRIVE_GEOMETRY, IntPtr.Zero, 0, geometry, geometry.Length, out returned, IntPtr.Zero)
                && WbfsNative.DeviceIoControl(handle, WbfsNative.IOCTL_DISK_GET_PARTITION_INFO, IntPtr.Zero, 0, partition, partition.Length, out returned, IntPtr.Zero))
            {
                sectorSize = BitConverter.ToInt32(geometry, 20);
                length = BitConverter.ToInt64(partition, 8);
            }
            else
            {
                sectorSize = 512;
                WbfsNative.SetFilePointerEx(handle, 0, out length, WbfsNative.FILE_END);
            }
        }

        private WbfsError ReadAt(long position, byte[] buffer)
        {
            lock (this)
            {
                long pos;
                int read;
                if (!WbfsNative.SetFilePointerEx(handle, position, out pos, WbfsNative.FILE_BEGIN)
                    || !WbfsNative.ReadFile(handle, buffer, buffer.Length, out read, IntPtr.Zero))
                    return (WbfsError)Marshal.GetLastWin32Error();
                // Past the end of a .wbfs file lie only sectors that were never written.
                Array.Clear(buffer, read, buffer.Length - read);
                return WbfsError.Ok;
            }
        }

        private WbfsError WriteAt(long position, byte[] buffer)
        {
            lock (this)
            {
                long pos;
                int written;
                if (!WbfsNative.SetFilePointerEx(handle, position, out pos, WbfsNative.FILE_BEGIN)
                    || !WbfsNative.WriteFile(handle, buffer, buffer.Length, out written, IntPtr.Zero))
                    return (WbfsError)Marshal.GetLastWin32Error();
                return WbfsError.Ok;
            }
        }

        #endregion Private Instance Members
    }
}
