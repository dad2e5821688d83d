namespace WBFSe3.IO
{
    #region Using directives

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;

    using WBFSe3.Native;
    using WBFSe3.Wbfs;

    #endregion Using directives

    /// <summary>
    /// WBFS e3 Drive Information.
    /// </summary>
    public class WbfsDriveInfo : FileSystemInfo
    {
        #region Private Constants

        private const uint DRIVE_REMOVABLE = 2;
        private const uint DRIVE_FIXED = 3;
        private const uint DRIVE_CDROM = 5;

        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_NOT_READY = 21;
        private const int ERROR_UNRECOGNIZED_VOLUME = 1005;

        #endregion Private Constants

        #region Private Static Members

        private static HashSet<uint> FatWbfsDrives = new HashSet<uint>();

        /// <summary>
        /// WbfsDrive List to maintain single instance of opened WbfsDrive.
        /// </summary>
        private static WbfsDriveInfo[] Drives = new WbfsDriveInfo[26];

        #endregion Private Static Members

        #region Protected Instance Members: Constructor

        protected WbfsDriveInfo()
        {
            name = null;
            label = null;
            serial = 0;
            size = 0;
            used = 0;
            free = 0;
            isReadOnly = false;
            isSparse = false;
            isFixed = false;
            isCd = false;
            isWbfs = false;
            isFatWbfs = false;
            isReady = false;
            isGame = false;
        }

        #endregion Protected Instance Members: Constructor

        #region Protected Instance Members: Used internally

        protected string name;

        protected string label;
        protected uint serial;
        protected bool largeFiles;

        protected long size;
        protected long used;
        protected long free;
        protected bool isReadOnly;
        protected bool isSparse;
        protected bool isFixed;
        protected bool isCd;
        protected bool isWbfs;
        protected bool isFatWbfs;
        protected bool isReady;

        protected bool isGame;

        protected int error;

        #endregion Protected Instance Members: Used internally

        #region Private Instance Members: For Events

        /// <summary>
        /// DriveClosed event invocation object.
        /// </summary>
        private DriveClosedDelegate driveClosedDelegate;

        /// <summary>
        /// DriveUpdated event invocation object.
        /// </summary>
        private DriveUpdatedDelegate driveUpdatedDelegate;

        #endregion Private Instance Members: For Events

        #region Public Events

        /// <summary>
        /// Drive updated event handler.
        /// </summary>

        public event DriveUpdatedDelegate DriveUpdated
        {
            // Synchronized accessors lock on this instance, the same object the property getters
            // and Update lock on.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { driveUpdatedDelegate = (DriveUpdatedDelegate)Delegate.Combine(driveUpdatedDelegate, value); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { driveUpdatedDelegate = (DriveUpdatedDelegate)Delegate.Remove(driveUpdatedDelegate, value); }
        }

        /// <summary>
        /// Drive closed evvent handler.
        /// </summary>

        public event DriveClosedDelegate DriveClosed
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { driveClosedDelegate = (DriveClosedDelegate)Delegate.Combine(driveClosedDelegate, value); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { driveClosedDelegate = (DriveClosedDelegate)Delegate.Remove(driveClosedDelegate, value); }
        }

        #endregion Public Events

        #region Public Instance Properties

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>

        public override string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets the full path of the directory or file.
        /// </summary>

        public override string FullName
        {
            get { return name; }
        }

        /// <summary>
        /// Gets or sets the label.
        /// </summary>

        public string Label
        {
            get { return label; }
            set { this.SetLabel(value); }
        }

        /// <summary>
        /// Gets the serial.
        /// </summary>

        public uint Serial
        {
            get { return serial; }
        }

        /// <summary>
        /// Gets a value indicating whether [large files].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [large files]; otherwise, <c>false</c>.
        /// </value>

        public bool LargeFiles
        {
            get { return largeFiles; }
        }

        /// <summary>
        /// Gets the size.
        /// </summary>

        public long Size
        {
            get
            {
                lock (this)
                {
                    ParseSpace();
                    return size;
                }
            }
        }

        /// <summary>
        /// Gets the used.
        /// </summary>

        public long Used
        {
            get
            {
                lock (this)
                {
                    ParseSpace();
                    return used;
                }
            }
        }

        /// <summary>
        /// Gets the free.
        /// </summary>

        public long Free
        {
            get
            {
                lock (this)
                {
                    ParseSpace();
                    return free;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is read only.
        /// </summary>

        public bool IsReadOnly
        {
            get { return isReadOnly; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is fat wbfs.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is fat wbfs; otherwise, <c>false</c>.
        /// </value>

        public bool IsFatWbfs
        {
            // The FAT flag comes from the shared serial-number set rather than the isFatWbfs
            // field, so it stays correct after an instance is replaced.
            get { return FatWbfsDrives.Contains(serial); }
            set { this.SetFatWbfs(value); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is sparse.
        /// </summary>

        public bool IsSparse
        {
            get { return isSparse; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is fixed.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is fixed; otherwise, <c>false</c>.
        /// </value>

        public bool IsFixed
        {
            get { return isFixed; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is WBFS.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is WBFS; otherwise, <c>false</c>.
        /// </value>

        public bool IsWbfs
        {
            get { return isWbfs; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is cd.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is cd; otherwise, <c>false</c>.
        /// </value>

        public bool IsCd
        {
            get { return isCd; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is ready.
        /// </summary>

        public bool IsReady
        {
            get { return isReady; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is game.
        /// </summary>

        public bool IsGame
        {
            get { return isGame; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is exists.
        /// </summary>

        public override bool Exists
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is valid.
        /// </summary>

        public bool IsValid
        {
            // This is true when error is zero.
            get { return error == 0; }
        }

        /// <summary>
        /// Gets the error.
        /// </summary>

        public int Error
        {
            get { return error; }
        }

        #endregion Public Instance Properties

        #region Public Static Members

        /// <summary>
        /// Adds the fat wbfs SN.
        /// </summary>
        /// <param name="sn">The SN.</param>

        public static void AddFatWbfsSN(uint sn)
        {
            // Unlike SetFatWbfs, this does not take the lock on FatWbfsDrives.
            if (!FatWbfsDrives.Contains(sn))
            {
                FatWbfsDrives.Add(sn);
            }
        }

        /// <summary>
        /// Get all fat wbfs serial numbers.
        /// </summary>
        /// <returns></returns>

        public static uint[] GetFatWbfsSNs()
        {
            return FatWbfsDrives.ToArray();
        }

        /// <summary>
        /// Gets the drive from the specified path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="drive">The drive.</param>
        /// <returns></returns>

        public static WbfsError GetDrive(string path, out WbfsDriveInfo drive)
        {
            drive = null;
            if (string.IsNullOrEmpty(path))
            {
                return WbfsError.DriveNotFound;
            }
            // Only the first character of the upper-cased full path is used, so a path like
            // "e:\games" maps to index 4. A path that already starts with a drive letter is taken
            // as it is, since only Windows roots it. A path whose full form starts with something
            // other than a letter, such as a UNC path, names no drive.
            string fullpath = (path.Length > 1 && path[1] == ':' ? path : Path.GetFullPath(path)).ToUpper();
            char driveLetter = fullpath[0];

            int index = driveLetter - 'A';
            if (index < 0 || index >= Drives.Length)
            {
                return WbfsError.DriveNotFound;
            }
            WbfsDriveInfo tempDriveInfo = Drives[index];

            if (tempDriveInfo != null)
            {
                // A cached instance is re-read on every lookup. On failure it is dropped from the
                // cache but still handed back through drive, so the caller gets both the error and
                // the stale object.
                WbfsError error = tempDriveInfo.Update();
                if (error != WbfsError.Ok)
                {
                    drive = tempDriveInfo;
                    Drives[index] = null;
                    return error;
                }
                else
                {
                    drive = tempDriveInfo;
                    return WbfsError.Ok;
                }
            }
            // There is no cached entry for this letter, so build a fresh one. It is stored only
            // after its type and volume have been read successfully.
            tempDriveInfo = new WbfsDriveInfo();
            tempDriveInfo.name = driveLetter + ":\\";
            // Network, RAM and unknown drive types give -1 here, so those letters are never
            // cached.
            if (tempDriveInfo.ParseType() != 0)
            {
                return WbfsError.DriveNotSupported;
            }

            int result;
            if ((result = tempDriveInfo.ParseVolume()) == 0)
            {
                if ((result = tempDriveInfo.ParseSpace()) != 0)
                {
                    return (WbfsError)result;
                }
            }
            else if (tempDriveInfo.isCd == false)
            {
                // Windows cannot recognise the file system, so try opening the volume as a WBFS
                // device. If that works, the device object replaces the plain drive record in the
                // cache.
                if (result == ERROR_UNRECOGNIZED_VOLUME)
                {
                    WbfsDevice device;
                    result = (int)WbfsDevice.Open(tempDriveInfo.name, FileAccess.ReadWrite, false, out device);
                    // If the device fails to open, the plain record is cached anyway, with isReady
                    // false.
                    if (result == 0)
                    {
                        tempDriveInfo = device;
                    }
                }
                else if (result != ERROR_NOT_READY)
                {
                    return (WbfsError)result;
                }
            }
            Drives[index] = tempDriveInfo;
            drive = tempDriveInfo;
            return WbfsError.Ok;
        }

        #endregion Public Static Members

        #region Internal Static Members

        /// <summary>
        /// Invalidates the drive.
        /// </summary>
        /// <param name="drive">The drive.</param>

        internal static void InvalidateDrive(char drive)
        {
            // This assumes the slot is occupied. An empty slot would throw before the listeners
            // are told the drive closed.
            int index = char.ToUpper(drive) - 'A';
            Drives[index].OnDriveClosed();
            Drives[index] = null;
        }

        /// <summary>
        /// Updates the drive.
        /// </summary>
        /// <param name="drive">The drive.</param>

        internal static void UpdateDrive(WbfsDriveInfo drive)
        {
            // Swaps in a new object for the same letter, such as a freshly opened device. The old
            // instance's listeners are carried over so subscribers keep getting events. This
            // assumes an instance is already cached for that letter.
            int index = char.ToUpper(drive.name[0]) - 'A';
            drive.driveClosedDelegate = Drives[index].driveClosedDelegate;
            drive.driveUpdatedDelegate = Drives[index].driveUpdatedDelegate;
            Drives[index] = drive;
            drive.OnDriveUpdated(WbfsError.DriveReplace);
        }

        #endregion Internal Static Members

        #region Protected Instance Members

        /// <summary>
        /// Parses the type.
        /// </summary>

        protected int ParseType()
        {
            uint result = WbfsNative.GetDriveType(name);
            switch (result)
            {
                case DRIVE_REMOVABLE:
                    isFixed = false;
                    isCd = false;
                    break;

                case DRIVE_FIXED:
                    isFixed = true;
                    isCd = false;
                    break;

                // CD drives are marked fixed as well as CD. Callers that test IsFixed alone will
                // count optical drives among them.
                case DRIVE_CDROM:
                    isFixed = true;
                    isCd = true;
                    break;

                default:
                    return -1;
            }
            return 0;
        }

        /// <summary>
        /// Parses the volume.
        /// </summary>

        private int ParseVolume()
        {
            EFileSystemFeature volFlags;
            StringBuilder volName = new StringBuilder(261);
            StringBuilder systemName = new StringBuilder(261);
            uint serial;
            uint maxlen;
            // The buffers hold 261 characters, which is MAX_PATH plus one. The same length is
            // passed for both the label and the file-system name.
            isReady = WbfsNative.GetVolumeInformation(name, volName, 261, out serial, out maxlen, out volFlags, systemName, 261);
            if (isReady)
            {
                this.serial = serial;
                this.label = volName.ToString();
                this.isSparse = volFlags.HasFlag(EFileSystemFeature.SupportsSparseFiles);
                this.isReadOnly = volFlags.HasFlag(EFileSystemFeature.ReadOnlyVolume);
                // FAT and FAT32 cannot store files of 4 GiB or more. Every other file system name,
                // including exFAT and NTFS, is treated as able to.
                if (systemName.ToString() == "FAT32" || systemName.ToString() == "FAT")
                {
                    this.largeFiles = false;
                }
                else
                {
                    this.largeFiles = true;
                }
                return 0;
            }
            else
            {
                // This must be read straight after the failed native call, before any other call
                // can overwrite the thread's last error.
                return Marshal.GetLastWin32Error();
            }
        }

        /// <summary>
        /// Parses the space.
        /// </summary>

        protected virtual int ParseSpace()
        {
            // A drive that is not ready reports success and keeps its previous sizes, so Size,
            // Used and Free can be stale or zero.
            if (!isReady)
            {
                return 0;
            }

            ulong freeBytesAvailableToCaller;
            ulong totalNumberOfBytes;
            ulong totalNumberOfFreeBytes;
            if (!WbfsNative.GetDiskFreeSpaceEx(name, out freeBytesAvailableToCaller, out totalNumberOfBytes, out totalNumberOfFreeBytes))
            {
                return Marshal.GetLastWin32Error();
            }
            // Free and Used are based on the space available to the caller rather than the total
            // free space, so quotas are reflected. For example, 500 GB total with 120 GB available
            // gives free 120 GB and used 380 GB.
            this.size = (long)totalNumberOfBytes;
            this.free = (long)freeBytesAvailableToCaller;
            this.used = (long)(totalNumberOfBytes - freeBytesAvailableToCaller);
            return 0;
        }

        /// <summary>
        /// Sets the label.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <exception cref="System.UnauthorizedAccessException"></exception>

        protected virtual void SetLabel(string value)
        {
            if (!WbfsNative.SetVolumeLabel(name, value))
            {
                int error = Marshal.GetLastWin32Error();
                switch (error)
                {
                    case ERROR_ACCESS_DENIED:
                        throw new UnauthorizedAccessException();

                    default:
                        throw new WbfsIOException(error);
                }
            }
            label = value;
        }

        /// <summary>
        /// Sets the fat wbfs.
        /// </summary>
        /// <param name="value">if set to <c>true</c> [value].</param>

        protected void SetFatWbfs(bool value)
        {
            // Only ready, non-WBFS, non-CD drives can be flagged. The membership is keyed by
            // volume serial number, not by drive letter, so it follows the disk to any letter it
            // is mounted on.
            if (isWbfs || isCd || !isReady)
            {
                return;
            }

            lock (FatWbfsDrives)
            {
                if (value)
                {
                    FatWbfsDrives.Add(serial);
                }
                else
                {
                    FatWbfsDrives.Remove(serial);
                }
            }
        }

        #endregion Protected Instance Members

        #region Public Instance Members

        /// <summary>
        /// Updates this instance.
        /// </summary>

        public virtual WbfsError Update()
        {
            int result;
            lock (this)
            {
                // Space is only re-read if the volume information succeeded. The lock keeps the
                // fields consistent with the Size, Used and Free getters.
                if ((result = ParseVolume()) == 0)
                {
                    result = ParseSpace();
                }
            }
            // Listeners hear about every result, including errors that are later turned into Ok
            // below.
            OnDriveUpdated((WbfsError)result);
            if (result != 0)
            {
                // Transient conditions keep the instance cached and report Ok: a CD drive, a drive
                // that is not ready, or an unrecognised volume. Any other error closes the drive
                // and removes it from the cache.
                if (isCd || result == ERROR_NOT_READY
                         || result == ERROR_UNRECOGNIZED_VOLUME)
                {
                    isReady = false;
                    return WbfsError.Ok;
                }
                else
                {
                    OnDriveClosed();
                    // This subtracts 'A' without upper-casing. That is safe because GetDrive
                    // builds name from an upper-cased letter.
                    Drives[name[0] - 'A'] = null;
                }
            }
            else
            {
                isReady = true;
            }
            return (WbfsError)result;
        }

        /// <summary>
        /// Refreshes this instance.
        /// </summary>

        public void Refresh()
        {
            Update();
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>

        public virtual WbfsError Close()
        {
            // Do nothing
            return WbfsError.Ok;
        }

        /// <summary>
        /// Deletes this instance.
        /// </summary>

        public override void Delete()
        {
            // Do nothing
        }

        /// <summary>
        /// Fires the drive updated event.
        /// </summary>
        /// <param name="error">The error.</param>

        protected void OnDriveUpdated(WbfsError error)
        {
            if (driveUpdatedDelegate != null)
            {
                // The handler is invoked on the caller's thread, which may be inside Update after
                // the lock has been released.
                driveUpdatedDelegate(this, error);
            }
        }

        /// <summary>
        /// Fires the drive closed event.
        /// </summary>

        protected void OnDriveClosed()
        {
            if (driveClosedDelegate != null)
            {
                driveClosedDelegate(this);
            }
        }

        #endregion Public Instance Members
    }
}
