using System;
using System.IO;
using System.Text;
using WBFSe3.IO;
using WBFSe3.Streams;
using WBFSe3.Wbfs;

namespace WBFSSync
{
    /// <summary>
    /// The partitions whose sectors a scrub keeps.
    /// </summary>
    public enum PartitionSelection
    {
        OnlyGamePartition = 0,
        RemoveUpdatePartition = 1,
        AllPartitions = 2
    }

    /// <summary>
    /// A scrubbed disc image, the .syncscrub format: only the Wii sectors in use are stored.
    /// All numbers are little-endian:
    ///   0x00  "SYNCSCRB"      identification
    ///   0x08  version         (1)
    ///   0x0C  sectors         Wii sectors of the disc (143432, or 286864 for a double layer)
    ///   0x10  stored          Wii sectors stored
    ///   0x14  map             one bit a Wii sector, bit (i % 8) of byte i / 8, set = stored
    ///   then the stored sectors, 0x8000 bytes each, in order.
    /// Also reads CISO images. Results are 0 or -2001 to -2006.
    /// </summary>
    public class ScrubDisc
    {
        private const string Identification = "SYNCSCRB";
        private const int Version = 1;
        private const int HeaderSize = 0x14;
        private const int Sector = WbfsHelper.WiiSectorSize;
        private const string CisoMagic = "CISO";
        private const int CisoHeaderSize = 0x8000;

        private const int WrongIdentification = -2001;
        private const int WrongVersion = -2002;
        private const int Inconsistent = -2003;
        private const int InvalidArgument = -2004;
        private const int Fail = -2005;
        private const int Aborted = -2006;

        private IIOContext context;

        static ScrubDisc()
        {
            WbfsLoader.LoadBuiltIn();
        }

        internal string Code { get; private set; }
        internal string Name { get; private set; }
        internal WbfsUsage Usage { get; private set; }

        /// <summary>
        /// 0 when the file starts with the scrub identification, -2001 otherwise.
        /// </summary>
        public static int IsScrubDisc(string path)
        {
            IIOContext ctx = OpenContext(path, FileAccess.Read, FileMode.Open);
            byte[] id = new byte[Identification.Length];
            bool scrub = ctx.Read(id, 0, id.Length) == IORet.IOR_Ok && Encoding.ASCII.GetString(id) == Identification;
            ctx.Close();
            return scrub ? 0 : WrongIdentification;
        }

        /// <summary>
        /// Opens a scrub file; write also opens it for writing.
        /// </summary>
        public int Open(string path, bool write)
        {
            Close();
            IIOContext ctx = OpenContext(path, write ? FileAccess.ReadWrite : FileAccess.Read, FileMode.Open);
            byte[] head = new byte[HeaderSize];
            int rc = ctx.Result != IORet.IOR_Ok ? Fail : ctx.Read(head, 0, HeaderSize) != IORet.IOR_Ok ? WrongIdentification : 0;
            if (rc == 0)
                rc = ReadHeader(ctx, head);
            if (rc != 0)
            {
                ctx.Close();
                return rc;
            }
            context = ctx;
            using (WbfsStream stream = OpenStream())
            {
                byte[] header = new byte[WbfsHelper.DiscHeaderSize];
                stream.Read(header, 0, header.Length);
                Code = WbfsHelper.GetCode(header);
                Name = WbfsHelper.GetTitle(header);
            }
            return 0;
        }

        /// <summary>
        /// Writes the disc as an ISO: stored sectors in place, the others zero.
        /// </summary>
        public int Extract(string isoOut, ProgressIndicator progress)
        {
            using (WbfsStream stream = OpenStream())
                return Write(isoOut, stream, Usage, progress, false);
        }

        public void Close()
        {
            if (context != null)
                context.Close();
            context = null;
        }

        /// <summary>
        /// Scrubs a disc of a WBFS partition: the sectors it holds.
        /// </summary>
        public static int CreateScrub(IDisc disc, string fileOut, ProgressIndicator progress)
        {
            WbfsFileInfo info = ((WBFSDevice.Disc)disc).Info;
            WbfsStream stream;
            if (info.OpenRead(out stream) != WbfsError.Ok)
                return Fail;
            using (stream)
                return Write(fileOut, stream, info.WiiSectorUsage, progress, true);
        }

        /// <summary>
        /// Scrubs a disc image, keeping the sectors of the selected partitions.
        /// </summary>
        public static int CreateScrub(string isoIn, string fileOut, ProgressIndicator progress, PartitionSelection partitions)
        {
            Predicate<uint> type = partitions == PartitionSelection.OnlyGamePartition ? t => t == 0
                : partitions == PartitionSelection.RemoveUpdatePartition ? t => t != 1
                : partitions == PartitionSelection.AllPartitions ? (Predicate<uint>)(t => true) : null;
            string path = Path.GetFullPath(isoIn);
            WbfsFileInfo info;
            WbfsStream stream;
            if (type == null || WbfsLoader.LoadFile(new WbfsPath(Path.GetDirectoryName(path)), path, out info) != WbfsError.Ok
                || info.OpenRead(out stream) != WbfsError.Ok)
                return InvalidArgument;
            using (stream)
            {
                WbfsUsage usage;
                if (WbfsHelper.CreateWiiUsage(stream, type, out usage) != WbfsError.Ok)
                    return Inconsistent;
                return Write(fileOut, stream, usage, progress, true);
            }
        }

        /// <summary>
        /// Rewrites a scrub file's header and map in the current version.
        /// </summary>
        public static int UpdateScrub(string path)
        {
            ScrubDisc scrub = new ScrubDisc();
            int rc = scrub.Open(path, true);
            if (rc != 0)
                return rc;
            byte[] head = Header(scrub.Usage);
            rc = scrub.context.Write(head, 0, head.Length) == IORet.IOR_Ok ? 0 : Fail;
            scrub.Close();
            return rc;
        }

        public static int CreateScrubFromCISO(string ciso, string fileOut, ProgressIndicator progress)
        {
            return FromCiso(ciso, fileOut, progress, true);
        }

        public static int ExtractCISO(string ciso, string isoOut, ProgressIndicator progress)
        {
            return FromCiso(ciso, isoOut, progress, false);
        }

        /// <summary>
        /// Reads the sectors of the scrub file, zeros for those not stored.
        /// </summary>
        internal WbfsStream OpenStream()
        {
            return new StoredStream(context, HeaderSize + (Usage.Count + 7) / 8, Sector, Usage);
        }

        private static IIOContext OpenContext(string path, FileAccess access, FileMode mode)
        {
            IIOContext ctx = IOManager.CreateIOContext("SCRUB", path, access, FileShare.Read, 0, mode, 0);
            ctx.Lock();
            return ctx;
        }

        /// <summary>
        /// Checks the identification, the version and the map against the stored sectors.
        /// </summary>
        private int ReadHeader(IIOContext ctx, byte[] head)
        {
            if (Encoding.ASCII.GetString(head, 0, Identification.Length) != Identification)
                return WrongIdentification;
            if (BitConverter.ToInt32(head, 8) != Version)
                return WrongVersion;
            int sectors = BitConverter.ToInt32(head, 12), stored = BitConverter.ToInt32(head, 16);
            if (sectors != WbfsHelper.WiiSectorsSingleLayer && sectors != WbfsHelper.WiiSectorsDoubleLayer)
                return Inconsistent;
            byte[] map = new byte[(sectors + 7) / 8];
            byte[] last = new byte[Sector];
            if (ctx.Read(map, HeaderSize, map.Length) != IORet.IOR_Ok
                || (stored > 0 && ctx.Read(last, HeaderSize + map.Length + (long)(stored - 1) * Sector, Sector) != IORet.IOR_Ok))
                return Inconsistent;
            Usage = new WbfsUsage(sectors);
            for (int s = 0; s < sectors; s++)
                Usage[s] = (map[s / 8] & (1 << (s % 8))) != 0;
            return Usage.CountOnes() == stored ? 0 : Inconsistent;
        }

        private static byte[] Header(WbfsUsage usage)
        {
            byte[] head = new byte[HeaderSize + (usage.Count + 7) / 8];
            Encoding.ASCII.GetBytes(Identification).CopyTo(head, 0);
            BitConverter.GetBytes(Version).CopyTo(head, 8);
            BitConverter.GetBytes(usage.Count).CopyTo(head, 12);
            BitConverter.GetBytes(usage.CountOnes()).CopyTo(head, 16);
            for (int s = 0; s < usage.Count; s++)
                if (usage[s])
                    head[HeaderSize + s / 8] |= (byte)(1 << (s % 8));
            return head;
        }

        /// <summary>
        /// Reads a CISO image: a 0x8000-byte header ("CISO", the block size, one byte a block,
        /// 1 = stored), then the stored blocks in order.
        /// </summary>
        private static int FromCiso(string ciso, string fileOut, ProgressIndicator progress, bool scrubbed)
        {
            IIOContext ctx = OpenContext(ciso, FileAccess.Read, FileMode.Open);
            try
            {
                byte[] head = new byte[CisoHeaderSize];
                if (ctx.Read(head, 0, head.Length) != IORet.IOR_Ok || Encoding.ASCII.GetString(head, 0, CisoMagic.Length) != CisoMagic)
                    return Inconsistent;
                int blockSize = BitConverter.ToInt32(head, 4);
                if (blockSize <= 0 || blockSize % Sector != 0)
                    return Inconsistent;
                int perBlock = blockSize / Sector, last = -1;
                WbfsUsage blocks = new WbfsUsage(CisoHeaderSize - 8);
                for (int b = 0; b < blocks.Count; b++)
                    if (blocks[b] = head[8 + b] == 1)
                        last = b;
                WbfsUsage usage = new WbfsUsage((last + 1) * perBlock > WbfsHelper.WiiSectorsSingleLayer ? WbfsHelper.WiiSectorsDoubleLayer : WbfsHelper.WiiSectorsSingleLayer);
                for (int s = 0; s < usage.Count; s++)
                    usage[s] = blocks[s / perBlock];
                using (WbfsStream stream = new StoredStream(ctx, CisoHeaderSize, blockSize, blocks))
                    return Write(fileOut, stream, usage, progress, scrubbed);
            }
            finally
            {
                ctx.Close();
            }
        }

        /// <summary>
        /// Writes the used sectors of a disc to a new file, as a scrub or as an ISO.
        /// </summary>
        private static int Write(string fileOut, Stream source, WbfsUsage usage, ProgressIndicator progress, bool scrubbed)
        {
            IIOContext ctx = OpenContext(fileOut, FileAccess.ReadWrite, FileMode.Create);
            try
            {
                if (ctx.Result != IORet.IOR_Ok)
                    return Fail;
                byte[] head = scrubbed ? Header(usage) : new byte[0];
                if (ctx.Write(head, 0, head.Length) != IORet.IOR_Ok)
                    return Fail;
                byte[] sector = new byte[Sector];
                double stored = usage.CountOnes(), done = 0;
                for (int s = 0; s < usage.Count; s++)
                {
                    if (!usage[s])
                        continue;
                    source.Position = (long)s * Sector;
                    source.Read(sector, 0, Sector);
                    long position = scrubbed ? head.Length + (long)done * Sector : (long)s * Sector;
                    if (ctx.Write(sector, position, Sector) != IORet.IOR_Ok)
                        return Fail;
                    if (!progress.Step(++done / stored))
                        return Aborted;
                }
                return scrubbed || ctx.SetEndOfFile((long)usage.Count * Sector) == IORet.IOR_Ok ? 0 : Fail;
            }
            catch (Exception ex) when (ex is IOException || ex is WbfsIOException)
            {
                return Fail;
            }
            finally
            {
                ctx.Close();
            }
        }

        /// <summary>
        /// A disc of which only some units (sectors or blocks) are stored, one after the other
        /// from a position of a file; the others read as zeros.
        /// </summary>
        private class StoredStream : WbfsStream
        {
            private readonly IIOContext context;
            private readonly long start;
            private readonly int unit;
            private readonly WbfsUsage stored;
            private readonly int[] rank;

            public StoredStream(IIOContext context, long start, int unit, WbfsUsage stored)
            {
                this.context = context;
                this.start = start;
                this.unit = unit;
                this.stored = stored;
                rank = new int[stored.Count];
                for (int u = 1; u < rank.Length; u++)
                    rank[u] = rank[u - 1] + (stored[u - 1] ? 1 : 0);
            }

            public override int SectorSize
            {
                get { return Sector; }
            }

            public override long Length
            {
                get { return (long)stored.Count * unit; }
            }

            public override void ReadSector(int sector, byte[] buffer, int offset)
            {
                int u = (int)((long)sector * Sector / unit);
                byte[] data = new byte[Sector];
                if (stored[u] && context.Read(data, start + (long)rank[u] * unit + (long)sector * Sector % unit, Sector) != IORet.IOR_Ok)
                    throw new IOException(context.Result.ToString());
                Array.Copy(data, 0, buffer, offset, Sector);
            }

            public override void WriteSector(int sector, byte[] buffer, int offset)
            {
                throw new NotSupportedException();
            }
        }
    }
}
