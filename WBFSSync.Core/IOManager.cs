using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using WBFSe3.Native;

namespace WBFSSync
{
    /// <summary>
    /// Results of the I/O contexts, the -1001 to -1017 codes.
    /// </summary>
    public enum IORet
    {
        IOR_Ok = 0,
        IOR_Fail = -1001,
        IOR_AsyncRunning = -1002,
        IOR_InvalidHandle = -1003,
        IOR_HandleClosed = -1004,
        IOR_InvalidArgument = -1005,
        IOR_ContextClosed = -1006,
        IOR_HandleInUse = -1007,
        IOR_AlreadyLocked = -1008,
        IOR_NotLocked = -1009,
        IOR_NativeError = -1010,
        IOR_AccessDenied = -1011,
        IOR_SeekError = -1012,
        IOR_ReadError = -1013,
        IOR_WriteError = -1014,
        IOR_SetEofError = -1015,
        IOR_CloseError = -1016,
        IOR_HandleStillOpen = -1017
    }

    /// <summary>
    /// Flags and attributes passed to CreateFile.
    /// </summary>
    [Flags]
    public enum EFileAttributes : uint
    {
        /// <summary>
        /// Unbuffered I/O: offsets and lengths must be multiples of the sector size.
        /// </summary>
        EFA_NO_BUFFERING = 0x20000000
    }

    /// <summary>
    /// The Win32 DISK_GEOMETRY structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DISK_GEOMETRY
    {
        public long Cylinders;
        public int MediaType;
        public uint TracksPerCylinder;
        public uint SectorsPerTrack;
        public uint BytesPerSector;
    }

    /// <summary>
    /// The Win32 PARTITION_INFORMATION structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PARTITION_INFORMATION
    {
        public long StartingOffset;
        public long PartitionLength;
        public uint HiddenSectors;
        public uint PartitionNumber;
        public byte PartitionType;
        [MarshalAs(UnmanagedType.U1)] public bool BootIndicator;
        [MarshalAs(UnmanagedType.U1)] public bool RecognizedPartition;
        [MarshalAs(UnmanagedType.U1)] public bool RewritePartition;
    }

    /// <summary>
    /// A named user of a file or device handle. Contexts opened on the same path share one
    /// handle; a context must lock it before reading or writing, and only one holds the lock.
    /// </summary>
    public interface IIOContext
    {
        /// <summary>
        /// Result of the last call, or of the opening.
        /// </summary>
        IORet Result { get; }
        IORet Lock();
        IORet Unlock();
        IORet Read(byte[] buffer, long position, int count);
        IORet Write(byte[] buffer, long position, int count);
        IORet SetEndOfFile(long length);
        DISK_GEOMETRY GetDiskGeometry();
        PARTITION_INFORMATION GetPartitionInformation();
        IORet Close();
    }

    /// <summary>
    /// The library's raw I/O layer over kernel32 handles.
    /// </summary>
    public static class IOManager
    {
        private const int ERROR_ACCESS_DENIED = 5;

        private class SharedHandle
        {
            public IntPtr Handle;
            public int Users;
            public IOContext Owner;
        }

        private static readonly Dictionary<string, SharedHandle> handles = new Dictionary<string, SharedHandle>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Opens a context on a file or a raw volume (\\.\X:). A path already open in another
        /// context shares its handle. securityAttributes is CreateFile's, always 0.
        /// </summary>
        public static IIOContext CreateIOContext(string name, string path, FileAccess access, FileShare share,
            int securityAttributes, FileMode mode, EFileAttributes attributes)
        {
            lock (handles)
            {
                SharedHandle shared;
                if (!handles.TryGetValue(path, out shared))
                {
                    uint generic = ((access & FileAccess.Read) != 0 ? WbfsNative.GENERIC_READ : 0)
                        | ((access & FileAccess.Write) != 0 ? WbfsNative.GENERIC_WRITE : 0);
                    // FileMode's values are CreateFile's dispositions, but for Append.
                    IntPtr h = WbfsNative.CreateFile(path, generic, (uint)share, new IntPtr(securityAttributes),
                        mode == FileMode.Append ? (uint)FileMode.OpenOrCreate : (uint)mode, (uint)attributes, IntPtr.Zero);
                    if (h == WbfsNative.INVALID_HANDLE_VALUE)
                        return new IOContext(null, Marshal.GetLastWin32Error() == ERROR_ACCESS_DENIED ? IORet.IOR_AccessDenied : IORet.IOR_NativeError);
                    handles[path] = shared = new SharedHandle { Handle = h };
                }
                shared.Users++;
                return new IOContext(path, IORet.IOR_Ok);
            }
        }

        private class IOContext : IIOContext
        {
            private string path;

            public IOContext(string path, IORet result)
            {
                this.path = path;
                Result = result;
            }

            public IORet Result { get; private set; }

            public IORet Lock()
            {
                return Use(h =>
                {
                    if (h.Owner == this)
                        return IORet.IOR_AlreadyLocked;
                    if (h.Owner != null)
                        return IORet.IOR_HandleInUse;
                    h.Owner = this;
                    return IORet.IOR_Ok;
                }, false);
            }

            public IORet Unlock()
            {
                return Use(h =>
                {
                    h.Owner = null;
                    return IORet.IOR_Ok;
                }, true);
            }

            public IORet Read(byte[] buffer, long position, int count)
            {
                int done;
                return Transfer(buffer, position, count, IORet.IOR_ReadError,
                    h => WbfsNative.ReadFile(h, buffer, count, out done, IntPtr.Zero) && done == count);
            }

            public IORet Write(byte[] buffer, long position, int count)
            {
                int done;
                return Transfer(buffer, position, count, IORet.IOR_WriteError,
                    h => WbfsNative.WriteFile(h, buffer, count, out done, IntPtr.Zero) && done == count);
            }

            public IORet SetEndOfFile(long length)
            {
                long moved;
                return Use(h => !WbfsNative.SetFilePointerEx(h.Handle, length, out moved, WbfsNative.FILE_BEGIN) ? IORet.IOR_SeekError
                    : WbfsNative.SetEndOfFile(h.Handle) ? IORet.IOR_Ok : IORet.IOR_SetEofError, true);
            }

            public DISK_GEOMETRY GetDiskGeometry()
            {
                return Control<DISK_GEOMETRY>(WbfsNative.IOCTL_DISK_GET_DRIVE_GEOMETRY);
            }

            public PARTITION_INFORMATION GetPartitionInformation()
            {
                return Control<PARTITION_INFORMATION>(WbfsNative.IOCTL_DISK_GET_PARTITION_INFO);
            }

            /// <summary>
            /// Leaves the handle, closing it when no other context uses it.
            /// </summary>
            public IORet Close()
            {
                return Use(h =>
                {
                    if (h.Owner == this)
                        h.Owner = null;
                    string closed = path;
                    path = null;
                    if (--h.Users > 0)
                        return IORet.IOR_Ok;
                    handles.Remove(closed);
                    return WbfsNative.CloseHandle(h.Handle) ? IORet.IOR_Ok : IORet.IOR_CloseError;
                }, false);
            }

            /// <summary>
            /// Runs a step on the shared handle, after the checks every call makes.
            /// </summary>
            private IORet Use(Func<SharedHandle, IORet> step, bool needsLock)
            {
                lock (handles)
                {
                    if (path == null)
                        return Result = IORet.IOR_ContextClosed;
                    SharedHandle h = handles[path];
                    if (needsLock && h.Owner != this)
                        return Result = IORet.IOR_NotLocked;
                    return Result = step(h);
                }
            }

            private IORet Transfer(byte[] buffer, long position, int count, IORet failure, Func<IntPtr, bool> transfer)
            {
                if (buffer == null || count < 0 || count > buffer.Length || position < 0)
                    return Result = IORet.IOR_InvalidArgument;
                long moved;
                return Use(h => !WbfsNative.SetFilePointerEx(h.Handle, position, out moved, WbfsNative.FILE_BEGIN) ? IORet.IOR_SeekError
                    : transfer(h.Handle) ? IORet.IOR_Ok : failure, true);
            }

            /// <summary>
            /// Asks the device for a structure; all zeros when it has none, as for a plain file.
            /// </summary>
            private T Control<T>(uint code) where T : struct
            {
                byte[] data = new byte[Marshal.SizeOf(typeof(T))];
                int returned;
                Use(h => WbfsNative.DeviceIoControl(h.Handle, code, IntPtr.Zero, 0, data, data.Length, out returned, IntPtr.Zero)
                    ? IORet.IOR_Ok : IORet.IOR_NativeError, false);
                GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
                try
                {
                    return (T)Marshal.PtrToStructure(pinned.AddrOfPinnedObject(), typeof(T));
                }
                finally
                {
                    pinned.Free();
                }
            }
        }
    }
}
