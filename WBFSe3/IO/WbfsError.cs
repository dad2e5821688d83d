namespace WBFSe3.IO
{
    /// <summary>
    /// Result of every library call. Win32 error codes (positive) pass through unchanged; the
    /// library's own codes are negative so they never collide with them.
    /// </summary>
    public enum WbfsError
    {
        Ok = 0,
        OK = Ok,
        None = Ok,

        Fail = -1,
        Cancel = -2,
        WbfsMagic = -3,
        SectorSizeMismatch = -4,
        SectorCountMismatch = -5,
        DiskFull = -7,
        DiscMagic = -8,
        DiscNotFound = -9,
        Exists = -10,
        InvalidArgument = -13,

        DriveNotFound = -101,
        DriveNotSupported = -102,
        /// <summary>
        /// Not an error: the cached drive object of a letter was replaced by a new one.
        /// </summary>
        DriveReplace = -103,
        FormatNotFound = -104,
        IncompleteData = -105,
    }

    /// <summary>
    /// Raised when a drive was re-read or replaced.
    /// </summary>
    public delegate void DriveUpdatedDelegate(WbfsDriveInfo drive, WbfsError error);

    /// <summary>
    /// Raised when a drive is dropped from the drive cache.
    /// </summary>
    public delegate void DriveClosedDelegate(WbfsDriveInfo drive);

    /// <summary>
    /// A Win32 error that the library does not map to a WbfsError.
    /// </summary>
    public class WbfsIOException : System.Exception
    {
        public WbfsIOException(int nativeError)
            : base(string.Format("Windows error {0}", nativeError))
        {
            NativeError = nativeError;
        }

        public int NativeError { get; private set; }
    }
}
