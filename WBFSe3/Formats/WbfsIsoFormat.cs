/*
 * Handles a raw disc image stored sector for sector. Load builds the Wii sector map with
 * CreateWiiUsage, checks that the file reaches the last used sector, and reads the code and title
 * from the header. Writing goes to temporaryPath through a WbfsIsoStream kept in info.writer;
 * Consolidate sets the final length and then moves or deletes the file through Finish.
 * ChangeHeader patches the header in place.
 */
namespace WBFSe3.Formats
{
    #region Using directives

    using System.IO;

    using WBFSe3.IO;
    using WBFSe3.Streams;
    using WBFSe3.Wbfs;

    #endregion Using directives

    /// <summary>
    /// A whole disc image, sector for sector. Its used sectors are those of its game partition.
    /// </summary>
    public class WbfsIsoFormat : WbfsFormat
    {
        internal static readonly WbfsIsoFormat Instance = new WbfsIsoFormat();

        public override string Name
        {
            get { return "ISO"; }
        }

        public override string Extension
        {
            get { return ".iso"; }
        }

        internal override WbfsError Load(WbfsPath dir, string file, out WbfsFileInfo info)
        {
            info = null;
            byte[] header = new byte[WbfsHelper.DiscHeaderSize];
            WbfsUsage usage;
            long length;
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                WbfsError rc = WbfsHelper.CreateWiiUsage(fs, t => t == 0, out usage);
                if (rc != WbfsError.Ok)
                    return rc == WbfsError.DiscMagic ? WbfsError.FormatNotFound : rc;
                WbfsHelper.ReadAt(fs, 0, header);
                length = fs.Length;
            }
            // The loop scans down from the end for the highest used sector: if it is sector 9, the
            // file must hold at least 10 × WiiSectorSize bytes, or the result is IncompleteData.
            // With no used sector the loop ends without any check.
            for (int s = usage.Count - 1; s >= 0; s--)
                if (usage[s])
                {
                    if ((long)(s + 1) * WbfsHelper.WiiSectorSize > length)
                        return WbfsError.IncompleteData;
                    break;
                }

            info = new WbfsFileInfo(this, FileNames(dir.Path, file), WbfsHelper.GetCode(header), WbfsHelper.GetTitle(header),
                length, WbfsHelper.WiiSectorSize, usage, false);
            info.stamp = File.GetLastWriteTimeUtc(file);
            return WbfsError.Ok;
        }

        internal override WbfsError CreateTemporary(string dir, string fileName, WbfsFileInfo source, out WbfsFileInfo dest)
        {
            // The size covers every sector in the map, used or not, so the image is as long as the
            // whole disc.
            dest = new WbfsFileInfo(this, new WbfsPath(dir, new string[] { fileName }), source.Code, source.Name,
                (long)source.WiiSectorUsage.Count * WbfsHelper.WiiSectorSize, WbfsHelper.WiiSectorSize, source.WiiSectorUsage, true);
            dest.temporaryPath = dest.FullName + ".tmp";
            return WbfsError.Ok;
        }

        internal override WbfsError OpenRead(WbfsFileInfo info, out WbfsStream stream)
        {
            stream = new WbfsIsoStream(new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return WbfsError.Ok;
        }

        internal override WbfsError OpenWrite(WbfsFileInfo info, out WbfsStream stream)
        {
            // FileMode.Create truncates a temporary file left from before; the writer is kept so
            // Consolidate can size and close it.
            stream = info.writer = new WbfsIsoStream(new FileStream(info.temporaryPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read));
            return WbfsError.Ok;
        }

        internal override WbfsError Consolidate(WbfsFileInfo info, bool commit)
        {
            // On commit the file is set to info.size, the whole-disc length from CreateTemporary,
            // whatever offset the last write reached; on rollback the writer is only disposed and
            // Finish deletes the file.
            if (commit)
                info.writer.SetLength(info.size);
            info.writer.Dispose();
            info.writer = null;
            return Finish(info, commit);
        }

        internal override WbfsError ChangeHeader(WbfsFileInfo info, string code, string title)
        {
            byte[] header = new byte[WbfsHelper.DiscHeaderSize];
            using (FileStream fs = new FileStream(info.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                // Only the header bytes are rewritten, read first and patched, so the rest of the
                // image and its length stay the same.
                WbfsHelper.ReadAt(fs, 0, header);
                WbfsHelper.SetCodeAndTitle(header, code, title);
                fs.Position = 0;
                fs.Write(header, 0, header.Length);
            }
            return WbfsError.Ok;
        }
    }
}
