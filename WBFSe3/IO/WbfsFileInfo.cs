namespace WBFSe3.IO
{
    #region Using directives

    using System;
    using System.IO;

    using WBFSe3.Formats;
    using WBFSe3.Streams;
    using WBFSe3.Wbfs;

    #endregion Using directives

    /// <summary>
    /// One game image in some format, in a folder or inside a WBFS device. A temporary one is
    /// created before a copy and becomes a real file or disc when Consolidate commits it.
    /// </summary>
    public class WbfsFileInfo : FileSystemInfo
    {
        #region Internal Instance Members: used by the formats

        internal readonly WbfsFormat format;
        internal WbfsPath fileNames;
        internal string code;
        internal string title;
        internal long size;
        internal bool exists = true;
        internal bool isTemporary;
        internal DateTime stamp;
        internal WbfsDriveInfo drive;

        /// <summary>
        /// A disc in a WBFS partition: its device, slot and sector table.
        /// </summary>
        internal WbfsDevice device;
        internal int discIndex = -1;
        internal ushort[] sectorTable;

        /// <summary>
        /// The file a temporary image is written to, and its open stream.
        /// </summary>
        internal string temporaryPath;
        internal WbfsStream writer;

        #endregion Internal Instance Members: used by the formats

        internal WbfsFileInfo(WbfsFormat format, WbfsPath fileNames, string code, string title, long size,
            int sectorSize, WbfsUsage wiiSectorUsage, bool temporary)
        {
            this.format = format;
            this.fileNames = fileNames;
            this.code = code;
            this.title = title;
            this.size = size;
            this.isTemporary = temporary;
            SectorSize = sectorSize;
            WiiSectorUsage = wiiSectorUsage;
            FullPath = OriginalPath = fileNames[0];
        }

        #region Public Instance Properties

        public bool IsTemporary
        {
            get { return isTemporary; }
        }

        public WbfsFormat Format
        {
            get { return format; }
        }

        /// <summary>
        /// Gets the game code.
        /// </summary>
        public string Code
        {
            get { return code; }
        }

        /// <summary>
        /// Gets the game title.
        /// </summary>
        public override string Name
        {
            get { return title; }
        }

        /// <summary>
        /// Gets the bytes the image takes where it is stored.
        /// </summary>
        public long Size
        {
            get { return size; }
        }

        /// <summary>
        /// Gets the files (or device entries) that make up the image.
        /// </summary>
        public WbfsPath FileNames
        {
            get { return fileNames; }
        }

        /// <summary>
        /// Gets the drive the image is stored on.
        /// </summary>
        public WbfsDriveInfo Drive
        {
            get
            {
                if (drive == null)
                    WbfsDriveInfo.GetDrive(FullName, out drive);
                return drive;
            }
        }

        /// <summary>
        /// Gets the sector size of the image's streams.
        /// </summary>
        public int SectorSize { get; private set; }

        /// <summary>
        /// Gets the map of the Wii sectors the image holds.
        /// </summary>
        public WbfsUsage WiiSectorUsage { get; private set; }

        public override bool Exists
        {
            get { return exists; }
        }

        #endregion Public Instance Properties

        #region Public Instance Members

        public WbfsError OpenRead(out WbfsStream stream)
        {
            WbfsStream s = null;
            WbfsError rc = WbfsHelper.Try(() => format.OpenRead(this, out s));
            stream = s;
            return rc;
        }

        public WbfsError OpenWrite(out WbfsStream stream)
        {
            WbfsStream s = null;
            WbfsError rc = WbfsHelper.Try(() => format.OpenWrite(this, out s));
            stream = s;
            return rc;
        }

        /// <summary>
        /// Ends the writing of a temporary image: true keeps it, false removes it and whatever it
        /// took.
        /// </summary>
        public WbfsError Consolidate(bool commit)
        {
            WbfsError rc = WbfsHelper.Try(() => format.Consolidate(this, commit));
            if (rc == WbfsError.Ok && commit)
            {
                isTemporary = false;
                WbfsSearch.Add(this);
            }
            return rc;
        }

        /// <summary>
        /// Re-reads whether the image still exists.
        /// </summary>
        public WbfsError Update()
        {
            WbfsError rc = WbfsHelper.Try(() => format.Update(this));
            if (!exists)
                WbfsSearch.Remove(this);
            return rc;
        }

        public override void Delete()
        {
            format.Delete(this);
            exists = false;
            WbfsSearch.Remove(this);
        }

        /// <summary>
        /// Writes a new code and title into the image's disc header.
        /// </summary>
        public WbfsError ChangeHeader(string newCode, string newTitle)
        {
            WbfsError rc = WbfsHelper.Try(() => format.ChangeHeader(this, newCode, newTitle));
            if (rc == WbfsError.Ok)
            {
                code = newCode;
                title = newTitle;
            }
            return rc;
        }

        #endregion Public Instance Members
    }
}
