namespace WBFSe3.IO
{
    #region Using directives

    using System;
    using System.Collections.Generic;
    using System.IO;

    #endregion Using directives

    /// <summary>
    /// The index of the image files already loaded, so listing a folder again does not read
    /// their headers again. An entry counts while its file keeps the time it was loaded with.
    /// </summary>
    public static class WbfsSearch
    {
        private static readonly Dictionary<string, WbfsFileInfo> index = new Dictionary<string, WbfsFileInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gets the indexed images of a folder and takes their entries out of it.
        /// </summary>
        public static WbfsFileInfo[] GetIndexed(WbfsPath path)
        {
            List<WbfsFileInfo> found = new List<WbfsFileInfo>();
            lock (index)
            {
                WbfsFileInfo info;
                for (int i = 0; i < path.Count; i++)
                    if (path.Files[i] != null && index.TryGetValue(path[i], out info) && !found.Contains(info)
                        && File.Exists(info.FullName) && File.GetLastWriteTimeUtc(info.FullName) == info.stamp)
                        found.Add(info);
            }
            foreach (WbfsFileInfo info in found)
                path.Remove(info.FileNames);
            return found.ToArray();
        }

        /// <summary>
        /// Indexes an image kept in files; discs inside a partition are always read afresh.
        /// </summary>
        internal static void Add(WbfsFileInfo info)
        {
            if (info.device != null)
                return;
            lock (index)
                for (int i = 0; i < info.FileNames.Count; i++)
                    index[info.FileNames[i]] = info;
        }

        internal static void Remove(WbfsFileInfo info)
        {
            lock (index)
                for (int i = 0; i < info.FileNames.Count; i++)
                {
                    WbfsFileInfo indexed;
                    if (index.TryGetValue(info.FileNames[i], out indexed) && indexed == info)
                        index.Remove(info.FileNames[i]);
                }
        }
    }
}
