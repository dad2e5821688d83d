namespace WBFSe3.IO
{
    #region Using directives

    using System;
    using System.IO;
    using System.Linq;

    #endregion Using directives

    /// <summary>
    /// A snapshot of the file names of one folder, or of one WBFS device. A null entry means no
    /// file: entries that a loaded game took are set to null.
    /// </summary>
    public class WbfsPath
    {
        private readonly string path;
        private readonly string[] files;

        /// <summary>
        /// Takes the names of the files in a folder.
        /// </summary>
        public WbfsPath(string folder)
            : this(folder, Directory.GetFiles(folder).Select(f => System.IO.Path.GetFileName(f)).ToArray())
        {
        }

        /// <summary>
        /// Takes the given names, such as those of a device's discs.
        /// </summary>
        public WbfsPath(string name, string[] fileNames)
        {
            path = name;
            files = (string[])fileNames.Clone();
        }

        /// <summary>
        /// Gets the folder or device.
        /// </summary>
        public string Path
        {
            get { return path; }
        }

        /// <summary>
        /// Gets the file names.
        /// </summary>
        public string[] Files
        {
            get { return files; }
        }

        public int Count
        {
            get { return files.Length; }
        }

        /// <summary>
        /// Gets the full path of entry i.
        /// </summary>
        public string this[int i]
        {
            get { return files[i] == null ? null : System.IO.Path.Combine(path, files[i]); }
        }

        /// <summary>
        /// Tells whether any of the given names is one of these, ignoring case.
        /// </summary>
        public bool ContainsAnyFileName(string[] names)
        {
            return names.Any(n => n != null && files.Contains(n, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Clears the entries whose full path is one of the given ones.
        /// </summary>
        internal void Remove(WbfsPath taken)
        {
            for (int i = 0; i < files.Length; i++)
                for (int j = 0; j < taken.Count; j++)
                    if (files[i] != null && string.Equals(this[i], taken[j], StringComparison.OrdinalIgnoreCase))
                        files[i] = null;
        }
    }
}
