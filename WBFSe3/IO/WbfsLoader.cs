namespace WBFSe3.IO
{
    #region Using directives

    using System;
    using System.Collections.Generic;
    using System.Linq;

    using WBFSe3.Formats;
    using WBFSe3.Wbfs;

    #endregion Using directives

    /// <summary>
    /// The registry of disc image formats: it finds the format of a file, loads it and creates
    /// the output images of a copy.
    /// </summary>
    public static class WbfsLoader
    {
        private static readonly List<WbfsFormat> formats = new List<WbfsFormat>();

        /// <summary>
        /// Registers the built-in formats: ISO, .wbfs file and disc inside a WBFS partition.
        /// </summary>
        public static void LoadBuiltIn()
        {
            lock (formats)
            {
                if (formats.Count == 0)
                    formats.AddRange(new WbfsFormat[] { WbfsIsoFormat.Instance, WbfsFWbfsFormat.Instance, WbfsPWbfsFormat.Instance });
            }
        }

        public static WbfsFormat[] GetLoadedFormats()
        {
            lock (formats)
                return formats.ToArray();
        }

        /// <summary>
        /// Counts the names that end in the extension of a loaded format.
        /// </summary>
        public static int CountKnownFormats(string[] files)
        {
            return files.Count(f => f != null && FindByExtension(f) != null);
        }

        /// <summary>
        /// Loads a file of a folder, or a disc of a WBFS drive, and takes its entries out of dir.
        /// </summary>
        public static WbfsError LoadFile(WbfsPath dir, string file, out WbfsFileInfo info)
        {
            info = null;
            WbfsFormat format = FindByExtension(file) ?? (WbfsDevice.IsDriveRoot(dir.Path) ? WbfsPWbfsFormat.Instance : null);
            if (format == null)
                return WbfsError.FormatNotFound;
            WbfsFileInfo loaded = null;
            WbfsError rc = WbfsHelper.Try(() => format.Load(dir, file, out loaded));
            if (rc == WbfsError.Ok)
            {
                dir.Remove(loaded.FileNames);
                WbfsSearch.Add(loaded);
            }
            info = loaded;
            return rc;
        }

        /// <summary>
        /// Creates the output image of a copy of source into destDir: the format whose extension
        /// ends fileName, or a disc of the WBFS drive destDir when none does.
        /// </summary>
        public static WbfsError CreateTemporaryFile(string destDir, string fileName, WbfsFileInfo source, out WbfsFileInfo dest)
        {
            WbfsFormat format = FindByExtension(fileName) ?? WbfsPWbfsFormat.Instance;
            WbfsFileInfo created = null;
            WbfsError rc = WbfsHelper.Try(() => format.CreateTemporary(destDir, fileName, source, out created));
            dest = created;
            return rc;
        }

        private static WbfsFormat FindByExtension(string file)
        {
            lock (formats)
                return formats.FirstOrDefault(f => f.Extension.Length != 0 && file.EndsWith(f.Extension, StringComparison.OrdinalIgnoreCase));
        }
    }
}
