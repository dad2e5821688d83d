/*
 * Declares the callback signature and the flag, reason and result enumerations that mirror the
 * Win32 CopyFileEx and MoveFileEx progress interface. A copy reports its byte counts through
 * CopyProgressRoutine and reads back a CopyProgressResult to decide whether to continue. The
 * callback's last parameter carries an Operation in place of a raw context pointer.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using System.Security.Permissions;

namespace WBFSSync
{
    internal delegate CopyProgressResult CopyProgressRoutine(
    long TotalFileSize,
    long TotalBytesTransferred,
    long StreamSize,
    long StreamBytesTransferred,
    uint dwStreamNumber,
    CopyProgressCallbackReason dwCallbackReason,
    Int32 hSourceFile,
    Int32 hDestinationFile,
    Operation lpData
    );

    [FlagsAttribute]
    internal enum CopyFileFlags : uint
    {
        None = 0x0,
        COPY_FILE_FAIL_IF_EXISTS = 0x00000001,
        COPY_FILE_RESTARTABLE = 0x00000002,
        COPY_FILE_OPEN_SOURCE_FOR_WRITE = 0x00000004,
        COPY_FILE_ALLOW_DECRYPTED_DESTINATION = 0x00000008

    }

    [FlagsAttribute]
    internal enum MoveFileFlags : uint
    {
        None = 0x0,
        MOVE_FILE_REPLACE_EXISTSING = 0x00000001,
        MOVE_FILE_COPY_ALLOWED = 0x00000002,
        MOVE_FILE_DELAY_UNTIL_REBOOT = 0x00000004,
        MOVE_FILE_WRITE_THROUGH = 0x00000008,
        MOVE_FILE_CREATE_HARDLINK = 0x00000010,
        MOVE_FILE_FAIL_IF_NOT_TRACKABLE = 0x00000020
    }

    /// <summary>
    /// Chunk-finished is reported after each block is written; stream-switch is reported when a new
    /// stream begins.
    /// </summary>
    internal enum CopyProgressCallbackReason : uint
    {
        CALLBACK_CHUNK_FINISHED = 0x00000000,
        CALLBACK_STREAM_SWITCH = 0x00000001
    }

    /// <summary>
    /// Values start at 0 and rise by one. CANCEL aborts and deletes the partial destination, STOP
    /// aborts but keeps it for a restart, and QUIET continues without further callbacks.
    /// </summary>
    internal enum CopyProgressResult : uint
    {
        PROGRESS_CONTINUE = 0,
        PROGRESS_CANCEL,
        PROGRESS_STOP,
        PROGRESS_QUIET
    }
}
