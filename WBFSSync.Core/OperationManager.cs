using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace WBFSSync
{
    public enum OperationType : byte
    {
        Unknown,
        Copy,               // copy files or directories between directories
        Move,               // same as copy but deletes source after operation done
        Delete,             // delete files and directories
        DiscDataChange,     // drops a console from a WBFS image to a PC disc drive
        RarDecompress,      // opens a WBFS image from a compressed RAR file and drops a console on it
        ScrubDecompress,    // opens a WBFS image from a compressed Scrub file and drops a console on it
        ScrubCompress,      // dumps a console from a WBFS image into a .iso folder and compresses it to Scrub
        Format,             // formats a given drive according to the parameters given
        CoreDump,           // generates a security dump for easier debugging by developer
        CoverDownload,		// downloads a game cover
        ProgramUpdate		// update to the newest version
    }

    public delegate void OperationEventDelegate(Operation operation);
    public delegate void ClipboardChangedDelegate(string[] clipboard);
    /// <summary>
    /// Class used to manage operations on drives and files. Could practically be the core
    /// of the program since without it our console device managment would be nearly useless.
    /// </summary>
    public static class OperationManager
    {
        /// <summary>
        /// Handle registered with SetClipboardViewer; StopClipboardMonitoring passes it back so
        /// this window is the one taken out of the viewer chain.
        /// </summary>
        private static IntPtr thisMonitor = IntPtr.Zero;
        /// <summary>
        /// Next window in the clipboard viewer chain, as returned by SetClipboardViewer. It is
        /// replaced when a WM_CHANGECBCHAIN message removes it, so removal always hands over the
        /// latest successor.
        /// </summary>
        private static IntPtr nextMonitor = IntPtr.Zero;

        private static string[] DiscClipboard = new string[0];
        private static List<Operation> Operations = new List<Operation>();
        
        private static OperationEventDelegate OperationStartEvent;
        private static OperationEventDelegate OperationEndEvent;
        private static ClipboardChangedDelegate ClipboardChangedEvent;
        
        [System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "SetClipboardViewer", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr SetClipboardViewer(IntPtr hWndNewViewer);
        [System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "ChangeClipboardChain", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int ChangeClipboardChain(IntPtr hWndRemove, IntPtr hWndNewNext);
        [System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "SendMessage", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        const int WM_DRAWCLIPBOARD = 0x308;
        const int WM_CHANGECBCHAIN = 0x30D;
        
        
        public static event OperationEventDelegate OperationStart { add { OperationStartEvent += value; } remove { OperationStartEvent -= value; } }
        public static event OperationEventDelegate OperationEnd   { add { OperationEndEvent   += value; } remove { OperationEndEvent   -= value; } }
        public static event ClipboardChangedDelegate ClipboardChanged { add { ClipboardChangedEvent += value; } remove { ClipboardChangedEvent -= value; } }
        
        #region Run Operations

        /// <summary>
        /// Request to move files and/or directories to the desired destination. Currently performs no work.
        /// </summary>
        /// <param name="files">Files and directories to be moved</param>
        /// <param name="destination">Location for files and directories to be moved to</param>
        /// <returns>Always 0.</returns>
        public static int MoveFiles(string[] files, string destination, bool deletesource)
        {
            return 0;
        }

        #endregion

        #region Public functions for getting information about or doing various things
        /// <summary>
        /// Gets the number of active operations.
        /// </summary>
        /// <returns>Number of active operations</returns>
        public static int GetActiveOperationCount()
        {
            int result = 0;
            // Finished operations remain in the list, so this count can be lower than
            // GetOperationCount.
            for(int i = 0; i < Operations.Count; i++)
                if(Operations[i].Alive)
                    result++;
            return result;
        }
        /// <summary>
        /// Gets the number of operations performed by the program.
        /// </summary>
        /// <returns>Number of operations</returns>
        public static int GetOperationCount()
        {
            return Operations.Count;
        }
        /// <summary>
        /// Checks if there is enough space on drive to write a file of given size.
        /// </summary>
        /// <param name="path">Path to check. Its first character selects the drive.</param>
        /// <param name="size">The size</param>
        /// <returns>True if there is enough free disk space else returns false</returns>
        public static bool HasSpace(string path, long size)
        {
            // Only the first character of path is used to pick the drive, so path must not be null
            // or empty or this throws.
            IDrive drive = DeviceManager.GetDrive(path[0]);
            if (drive != null)
            {
                // Equal sizes count as enough; for example 100 bytes free and a size of 100
                // returns true.
                return drive.FreeSpace >= size;
            }
            else
            {
                // An unknown drive reports no space rather than throwing.
                return false;
            }
        }

        /// <summary>
        /// Checks if given operation type is a quick operation like a delete or
        /// format which don't usually need progress reporting.
        /// </summary>
        /// <param name="type">The type of operation</param>
        /// <returns>True if quick otherwise false</returns>
        public static bool IsQuickOperation(OperationType type)
        {
            // DiscDataChange counts as quick together with Format and Delete; every other type
            // counts as needing progress reporting.
            return type == OperationType.Format || type == OperationType.Delete ||
                type == OperationType.DiscDataChange;
        }
        #endregion

        public static void OnOperationStart(Operation operation)
        {
            Operations.Add(operation);
            // Raising the event with no handlers attached is skipped, since the delegate is null
            // until one subscribes.
            if (OperationStartEvent != null)
                OperationStartEvent(operation);
        }

        public static void OnOperationEnd(Operation operation)
        {
            if (OperationEndEvent != null)
                OperationEndEvent(operation);
        }

        #region handle clipboard messages
        /// <summary>
        /// The handle must belong to a window whose message loop forwards its messages to
        /// ProcessSystemMessage, otherwise clipboard changes and chain updates are never seen.
        /// </summary>
        public static void StartClipboardMonitoring(IntPtr handle)
        {
            thisMonitor = handle;
            nextMonitor = SetClipboardViewer(handle);
        }
        /// <summary>
        /// Uses the handles saved by StartClipboardMonitoring; calling it before monitoring has
        /// started passes two zero handles.
        /// </summary>
        public static void StopClipboardMonitoring()
        {
            ChangeClipboardChain(thisMonitor, nextMonitor);
        }
        
        /// <summary>
        /// Handles all messages about a system state and acts upon them
        /// </summary>
        public static void ProcessSystemMessage(int msg, IntPtr wparam, IntPtr lparam)
        {
            // The system sends WM_DRAWCLIPBOARD to the viewer on every clipboard change.
            // Subscribers receive the DiscClipboard array rather than the system clipboard
            // contents. The message is then passed on to the next viewer of the chain.
            if (msg == WM_DRAWCLIPBOARD)
            {
                if (ClipboardChangedEvent != null)
                    ClipboardChangedEvent(DiscClipboard);
                if (nextMonitor != IntPtr.Zero)
                    SendMessage(nextMonitor, msg, wparam, lparam);
            }
            else if (msg == WM_CHANGECBCHAIN)
            {
                // On WM_CHANGECBCHAIN, wparam is the window removed and lparam the one that follows
                // it. When the removed one is our successor, lparam takes its place; otherwise the
                // message goes on down the chain.
                if (wparam == nextMonitor)
                    nextMonitor = lparam;
                else if (nextMonitor != IntPtr.Zero)
                    SendMessage(nextMonitor, msg, wparam, lparam);
            }
        }
        #endregion
    }
}
