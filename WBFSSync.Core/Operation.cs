/*
 * Holds the state of one operation: its kind, source and destination paths and drives, a progress
 * indicator and size figures. Both WBFS checks are recomputed from the drives on every read and
 * are false while a drive is null.
 */
using System;
using System.Windows.Forms;
using WBFSSync.AeroControls;

namespace WBFSSync
{
    public partial class Operation
    {

        /// <summary>
        /// Set only by the constructor, so the identifier stays fixed for the object's lifetime.
        /// </summary>
        ushort uid;
        public ushort UniqueID { get { return uid; } }

        //Info
        public OperationType Type;
        public bool InUse;
        public ProgressIndicator Progress = new ProgressIndicator();

        //Status
        public bool Waiting = true;
        public bool IsSourceWBFS { get { return SourceDrive != null && SourceDrive.Is(DriveFlags.WBFS); } }
        public bool IsDestinationWBFS { get { return DestinationDrive != null && DestinationDrive.Is(DriveFlags.WBFS); } }

        public string SourcePath = "";
        public string DestinationPath = "";

        public IDrive SourceDrive;
        public IDrive DestinationDrive;

        public long DestinationSize;
        public long DestinationReserved;
        public object ExtendedInfo;
        public Operation(ushort _uid)
        {
            uid = _uid;
        }
    }
}
