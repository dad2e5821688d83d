using System;
using System.IO;
using WBFSe3.IO;
using WBFSe3.Streams;
using WBFSe3.Wbfs;

namespace WBFSSync
{
    /// <summary>
    /// One game in a WBFS partition.
    /// </summary>
    public interface IDisc
    {
        string Code { get; }
        string Name { get; }

        /// <summary>
        /// Bytes the game takes in the partition.
        /// </summary>
        long WBFSSize { get; }
        bool IsDoubleLayer { get; }
        int Delete();
    }

    /// <summary>
    /// A WBFS partition, on a drive ("E:\") or in an image file, over the WBFSe3 engine. Results
    /// are 0 or the negative codes -1 to -16.
    /// </summary>
    public class WBFSDevice
    {
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_DISK_FULL = 112;
        private const int MaxNameLength = 32;

        private WbfsDevice device;

        static WBFSDevice()
        {
            WbfsLoader.LoadBuiltIn();
        }

        /// <summary>
        /// force opens a partition whose header disagrees with the device size.
        /// </summary>
        public int Open(string drive, bool force)
        {
            Close();
            return Result(WbfsDevice.Open(drive, FileAccess.ReadWrite, force, out device));
        }

        public void Close()
        {
            if (device != null)
                device.Close();
            device = null;
        }

        public int DiscCount
        {
            get { return device.GetDiscIndexes().Length; }
        }

        /// <summary>
        /// Gets the disc at an index counted over the used slots, null past the last.
        /// </summary>
        public IDisc GetDiscByIndex(int index)
        {
            int[] slots = device.GetDiscIndexes();
            return index < slots.Length ? LoadDisc(slots[index]) : null;
        }

        /// <summary>
        /// Gets the disc with a code, null when there is none.
        /// </summary>
        public IDisc GetDiscByCode(string code)
        {
            return LoadDisc(device.GetDiscIndex("[" + code + "]"));
        }

        /// <summary>
        /// Adds a disc image (ISO or .wbfs). overwrite replaces a disc with the same code,
        /// otherwise that gives -10.
        /// </summary>
        public int AddDisc(string imagePath, ProgressIndicator progress, bool overwrite)
        {
            WbfsFileInfo source;
            string path = Path.GetFullPath(imagePath);
            WbfsError rc = WbfsLoader.LoadFile(new WbfsPath(Path.GetDirectoryName(path)), path, out source);
            if (rc != WbfsError.Ok)
                return Result(rc);
            WbfsStream stream;
            if ((rc = source.OpenRead(out stream)) != WbfsError.Ok)
                return Result(rc);
            using (stream)
                return Add(source.Code, source.Name, source.WiiSectorUsage, stream, progress, overwrite);
        }

        public int AddDisc(ScrubDisc scrub, ProgressIndicator progress, bool overwrite)
        {
            using (WbfsStream stream = scrub.OpenStream())
                return Add(scrub.Code, scrub.Name, scrub.Usage, stream, progress, overwrite);
        }

        /// <summary>
        /// Writes a disc to an image file whose format is that of its extension.
        /// </summary>
        public int ExtractDisc(string fileOut, IDisc disc, ProgressIndicator progress)
        {
            WbfsFileInfo source = ((Disc)disc).Info, dest;
            string path = Path.GetFullPath(fileOut);
            WbfsError rc = WbfsLoader.CreateTemporaryFile(Path.GetDirectoryName(path), Path.GetFileName(path), source, out dest);
            if (rc != WbfsError.Ok)
                return Result(rc);
            return Copy(source, dest, progress);
        }

        /// <summary>
        /// Changes a disc's name and code. A name over 32 characters is trimmed (-14), a longer
        /// code is trimmed (-15) and a shorter one filled with '0' (-16); the change is made and
        /// that code returned.
        /// </summary>
        public int ChangeDiscHeader(IDisc disc, string newName, string newCode)
        {
            int result = 0;
            if (newName.Length > MaxNameLength)
            {
                newName = newName.Substring(0, MaxNameLength);
                result = -14;
            }
            if (newCode.Length > WbfsHelper.CodeLength)
            {
                newCode = newCode.Substring(0, WbfsHelper.CodeLength);
                result = -15;
            }
            else if (newCode.Length < WbfsHelper.CodeLength)
            {
                newCode = newCode.PadRight(WbfsHelper.CodeLength, '0');
                result = -16;
            }
            if (newCode != disc.Code && device.GetDiscIndex("[" + newCode + "]") >= 0)
                return (int)WbfsError.Exists;
            WbfsError rc = ((Disc)disc).Info.ChangeHeader(newCode, newName);
            return rc == WbfsError.Ok ? result : Result(rc);
        }

        /// <summary>
        /// Writes an empty WBFS partition over a drive.
        /// </summary>
        public static int Format(string drive)
        {
            WbfsDevice formatted;
            return Result(WbfsDevice.Format(drive, out formatted));
        }

        /// <summary>
        /// Maps an engine result to the library's codes: the engine's own codes are the same
        /// numbers; Windows errors are -6 for access denied, -7 for a full disk and -12
        /// otherwise.
        /// </summary>
        internal static int Result(WbfsError rc)
        {
            int code = (int)rc;
            if (code == ERROR_ACCESS_DENIED)
                return -6;
            if (code == ERROR_DISK_FULL)
                return (int)WbfsError.DiskFull;
            if (code > 0)
                return -12;
            if (rc == WbfsError.FormatNotFound || rc == WbfsError.IncompleteData)
                return (int)WbfsError.DiscMagic;
            return code < -16 ? (int)WbfsError.Fail : code;
        }

        private IDisc LoadDisc(int slot)
        {
            WbfsFileInfo info;
            return slot >= 0 && device.LoadDisc(slot, out info) == WbfsError.Ok ? new Disc(info) : null;
        }

        private int Add(string code, string name, WbfsUsage usage, WbfsStream source, ProgressIndicator progress, bool overwrite)
        {
            IDisc existing = GetDiscByCode(code);
            if (existing != null)
            {
                if (!overwrite)
                    return (int)WbfsError.Exists;
                existing.Delete();
            }
            WbfsFileInfo dest;
            device.CreateDisc(code, name, usage, out dest);
            if (dest.Size > device.Free)
                return (int)WbfsError.DiskFull;
            return Copy(source, usage, dest, progress);
        }

        private static int Copy(WbfsFileInfo source, WbfsFileInfo dest, ProgressIndicator progress)
        {
            WbfsStream stream;
            WbfsError rc = source.OpenRead(out stream);
            if (rc != WbfsError.Ok)
                return Result(rc);
            using (stream)
                return Copy(stream, source.WiiSectorUsage, dest, progress);
        }

        /// <summary>
        /// Copies the used sectors into a temporary image and keeps it only when all went well.
        /// </summary>
        private static int Copy(WbfsStream source, WbfsUsage usage, WbfsFileInfo dest, ProgressIndicator progress)
        {
            WbfsStream output;
            WbfsError rc = dest.OpenWrite(out output);
            if (rc != WbfsError.Ok)
                return Result(rc);
            try
            {
                rc = WbfsHelper.CopyDisc(source, usage, output, progress.Step);
            }
            catch (WbfsIOException ex)
            {
                rc = (WbfsError)ex.NativeError;
            }
            WbfsError kept = dest.Consolidate(rc == WbfsError.Ok);
            return Result(rc != WbfsError.Ok ? rc : kept);
        }

        internal class Disc : IDisc
        {
            public readonly WbfsFileInfo Info;

            public Disc(WbfsFileInfo info)
            {
                Info = info;
            }

            public string Code { get { return Info.Code; } }
            public string Name { get { return Info.Name; } }
            public long WBFSSize { get { return Info.Size; } }
            public bool IsDoubleLayer { get { return Info.WiiSectorUsage.Count > WbfsHelper.WiiSectorsSingleLayer; } }

            public int Delete()
            {
                try
                {
                    Info.Delete();
                    return 0;
                }
                catch (WbfsIOException ex)
                {
                    return Result((WbfsError)ex.NativeError);
                }
            }
        }
    }
}
