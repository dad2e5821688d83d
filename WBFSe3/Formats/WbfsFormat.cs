namespace WBFSe3.Formats
{
    #region Using directives

    using System.IO;

    using WBFSe3.IO;
    using WBFSe3.Streams;

    #endregion Using directives

    /// <summary>
    /// A disc image format. The defaults serve formats kept in one file; a temporary image is
    /// written to that file's name with ".tmp" added.
    /// </summary>
    public abstract class WbfsFormat
    {
        public abstract string Name { get; }

        /// <summary>
        /// Gets the file extension, empty for a format with no file of its own.
        /// </summary>
        public abstract string Extension { get; }

        internal abstract WbfsError Load(WbfsPath dir, string file, out WbfsFileInfo info);

        internal abstract WbfsError CreateTemporary(string dir, string fileName, WbfsFileInfo source, out WbfsFileInfo dest);

        internal abstract WbfsError OpenRead(WbfsFileInfo info, out WbfsStream stream);

        internal abstract WbfsError OpenWrite(WbfsFileInfo info, out WbfsStream stream);

        internal abstract WbfsError Consolidate(WbfsFileInfo info, bool commit);

        internal abstract WbfsError ChangeHeader(WbfsFileInfo info, string code, string title);

        internal virtual WbfsError Update(WbfsFileInfo info)
        {
            info.exists = File.Exists(info.FullName);
            return WbfsError.Ok;
        }

        internal virtual void Delete(WbfsFileInfo info)
        {
            File.Delete(info.FullName);
        }

        /// <summary>
        /// Gives a temporary image its final name, or removes it.
        /// </summary>
        protected static WbfsError Finish(WbfsFileInfo info, bool commit)
        {
            if (commit)
            {
                if (File.Exists(info.FullName))
                    File.Delete(info.FullName);
                File.Move(info.temporaryPath, info.FullName);
                info.stamp = File.GetLastWriteTimeUtc(info.FullName);
            }
            else
            {
                File.Delete(info.temporaryPath);
                info.exists = false;
            }
            return WbfsError.Ok;
        }

        protected static WbfsPath FileNames(string dir, string file)
        {
            return new WbfsPath(dir, new string[] { Path.GetFileName(file) });
        }
    }
}
