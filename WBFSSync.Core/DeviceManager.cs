using WBFSe3.IO;

namespace WBFSSync
{
    public enum DriveFlags
    {
        WBFS = 1
    }

    /// <summary>
    /// A ready drive, a WBFS partition or another one.
    /// </summary>
    public interface IDrive
    {
        long FreeSpace { get; }

        /// <summary>
        /// Tells whether the drive has all the given flags.
        /// </summary>
        bool Is(DriveFlags flags);
    }

    /// <summary>
    /// The drives of the computer, from the WBFSe3 drive cache.
    /// </summary>
    public static class DeviceManager
    {
        /// <summary>
        /// Gets a ready drive by its letter, null for an unknown or not ready one.
        /// </summary>
        public static IDrive GetDrive(char letter)
        {
            WbfsDriveInfo drive;
            if (!char.IsLetter(letter) || WbfsDriveInfo.GetDrive(letter + ":\\", out drive) != WbfsError.Ok || !drive.IsReady)
                return null;
            return new Drive(drive);
        }

        private class Drive : IDrive
        {
            private readonly WbfsDriveInfo drive;

            public Drive(WbfsDriveInfo drive)
            {
                this.drive = drive;
            }

            public long FreeSpace
            {
                get { return drive.Free; }
            }

            public bool Is(DriveFlags flags)
            {
                return (flags & DriveFlags.WBFS) == 0 || drive.IsWbfs;
            }
        }
    }
}
