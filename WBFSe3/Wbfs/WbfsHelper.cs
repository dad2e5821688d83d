namespace WBFSe3.Wbfs
{
    #region Using directives

    using System;
    using System.Collections.Generic;
    using System.IO;

    using WBFSe3.IO;
    using WBFSe3.Streams;

    #endregion Using directives

    /// <summary>
    /// The Wii disc facts and the sector maps shared by every format.
    /// </summary>
    public static class WbfsHelper
    {
        public const int WiiSectorSize = 0x8000;
        public const int WiiSectorsSingleLayer = 143432;
        public const int WiiSectorsDoubleLayer = WiiSectorsSingleLayer * 2;
        public const uint WiiMagic = 0x5D1C9EA3;
        public const int WiiMagicPosition = 0x18;
        public const int DiscHeaderSize = 0x100;
        public const int CodeLength = 6;
        public const int TitlePosition = 0x20;
        public const int TitleLength = 0x40;

        /// <summary>
        /// The disc header and partition tables lie in the first 0x50000 bytes, always used.
        /// </summary>
        private const long HeaderArea = 0x50000;
        private const long PartitionTables = 0x40000;

        /// <summary>
        /// Turns a map of used Wii sectors into the map of used sectors of the given size: a
        /// sector is used when any Wii sector inside it is.
        /// </summary>
        public static WbfsUsage CreateWbfsUsage(int sectorSize, WbfsUsage wiiSectorUsage)
        {
            int ratio = sectorSize / WiiSectorSize;
            WbfsUsage usage = new WbfsUsage((wiiSectorUsage.Count + ratio - 1) / ratio);
            for (int i = 0; i < wiiSectorUsage.Count; i++)
                if (wiiSectorUsage[i])
                    usage[i / ratio] = true;
            return usage;
        }

        /// <summary>
        /// Reads the disc header and the partition tables and marks the Wii sectors in use: the
        /// first 0x50000 bytes, and for each partition whose type passes the filter (0 game, 1
        /// update, 2 channel) the sectors from its offset to the end of its data. The map covers
        /// a double layer disc when a used sector lies past the single layer size.
        /// </summary>
        public static WbfsError CreateWiiUsage(Stream disc, Predicate<uint> partitionType, out WbfsUsage usage)
        {
            usage = null;
            byte[] header = new byte[DiscHeaderSize];
            if (!ReadAt(disc, 0, header))
                return WbfsError.IncompleteData;
            if (Be32(header, WiiMagicPosition) != WiiMagic)
                return WbfsError.DiscMagic;

            List<long> ranges = new List<long> { 0, HeaderArea };
            byte[] tables = new byte[32];
            if (!ReadAt(disc, PartitionTables, tables))
                return WbfsError.IncompleteData;
            for (int t = 0; t < 4; t++)
            {
                uint count = Be32(tables, t * 8);
                if (count == 0)
                    continue;
                byte[] entries = new byte[count * 8];
                if (!ReadAt(disc, (long)Be32(tables, t * 8 + 4) << 2, entries))
                    return WbfsError.IncompleteData;
                for (int p = 0; p < count; p++)
                {
                    if (!partitionType(Be32(entries, p * 8 + 4)))
                        continue;
                    long offset = (long)Be32(entries, p * 8) << 2;
                    byte[] data = new byte[8];
                    if (!ReadAt(disc, offset + 0x2B8, data))
                        return WbfsError.IncompleteData;
                    ranges.Add(offset);
                    ranges.Add(offset + ((long)Be32(data, 0) << 2) + ((long)Be32(data, 4) << 2));
                }
            }

            long end = 0;
            for (int r = 1; r < ranges.Count; r += 2)
                end = Math.Max(end, ranges[r]);
            usage = new WbfsUsage(end > (long)WiiSectorsSingleLayer * WiiSectorSize ? WiiSectorsDoubleLayer : WiiSectorsSingleLayer);
            for (int r = 0; r < ranges.Count; r += 2)
                for (long s = ranges[r] / WiiSectorSize; s * WiiSectorSize < ranges[r + 1] && s < usage.Count; s++)
                    usage[(int)s] = true;
            return WbfsError.Ok;
        }

        /// <summary>
        /// Copies the used sectors of a disc from one stream to another, each at its own sector
        /// size; sectors the source does not hold are copied as zeros, unused ones are skipped.
        /// progress receives the done fraction after each written sector and returns false to
        /// cancel.
        /// </summary>
        public static WbfsError CopyDisc(WbfsStream source, WbfsUsage wiiSectorUsage, WbfsStream destination, Func<double, bool> progress)
        {
            WbfsUsage sourceUsage = CreateWbfsUsage(source.SectorSize, wiiSectorUsage);
            WbfsUsage destinationUsage = CreateWbfsUsage(destination.SectorSize, wiiSectorUsage);
            int bufferCount = Math.Max(source.SectorSize, destination.SectorSize);
            int perBufferOut = bufferCount / destination.SectorSize;
            byte[] buffer = new byte[bufferCount];
            double total = destinationUsage.CountOnes(), done = 0;

            for (int rs = 0, ws = 0; ws < destinationUsage.Count; )
            {
                bool any = false;
                for (int w = ws; w < ws + perBufferOut; w++)
                    any |= destinationUsage[w];
                for (int bc = 0; bc != bufferCount; bc += source.SectorSize, rs++)
                {
                    if (any && sourceUsage[rs])
                        source.ReadSector(rs, buffer, bc);
                    else
                        Array.Clear(buffer, bc, source.SectorSize);
                }
                for (int wc = 0; wc != bufferCount; wc += destination.SectorSize, ws++)
                {
                    if (destinationUsage[ws])
                    {
                        destination.WriteSector(ws, buffer, wc);
                        if (!progress(++done / total))
                            return WbfsError.Cancel;
                    }
                    else
                        destination.WriteEmptyBlock(destination.SectorSize);
                }
            }
            return WbfsError.Ok;
        }

        /// <summary>
        /// The "[CODE] Title" name of a disc from its header.
        /// </summary>
        public static string GetDiscFileName(string code, string title)
        {
            return string.Format("[{0}] {1}", code, title);
        }

        /// <summary>
        /// Gets the game code from a disc header.
        /// </summary>
        public static string GetCode(byte[] header)
        {
            return System.Text.Encoding.ASCII.GetString(header, 0, CodeLength).TrimEnd('\0');
        }

        /// <summary>
        /// Gets the game title from a disc header.
        /// </summary>
        public static string GetTitle(byte[] header)
        {
            return System.Text.Encoding.UTF8.GetString(header, TitlePosition, TitleLength).TrimEnd('\0');
        }

        /// <summary>
        /// Writes a code and a title into a disc header, padding both fields with zeros.
        /// </summary>
        internal static void SetCodeAndTitle(byte[] header, string code, string title)
        {
            Array.Clear(header, 0, CodeLength);
            Array.Clear(header, TitlePosition, TitleLength);
            System.Text.Encoding.ASCII.GetBytes(code, 0, Math.Min(code.Length, CodeLength), header, 0);
            byte[] t = System.Text.Encoding.UTF8.GetBytes(title);
            Array.Copy(t, 0, header, TitlePosition, Math.Min(t.Length, TitleLength - 1));
        }

        /// <summary>
        /// Runs a step that may fail on the file system and turns its exception into the Win32
        /// error it carries.
        /// </summary>
        internal static WbfsError Try(Func<WbfsError> step)
        {
            try
            {
                return step();
            }
            catch (WbfsIOException ex)
            {
                return (WbfsError)ex.NativeError;
            }
            catch (UnauthorizedAccessException)
            {
                return (WbfsError)5;
            }
            catch (IOException ex)
            {
                return (WbfsError)(ex.HResult & 0xFFFF);
            }
        }

        internal static uint Be32(byte[] b, int i)
        {
            return (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);
        }

        internal static void SetBe32(byte[] b, int i, uint v)
        {
            b[i] = (byte)(v >> 24);
            b[i + 1] = (byte)(v >> 16);
            b[i + 2] = (byte)(v >> 8);
            b[i + 3] = (byte)v;
        }

        /// <summary>
        /// Reads the whole buffer at a position; false when the stream ends first.
        /// </summary>
        internal static bool ReadAt(Stream s, long position, byte[] buffer)
        {
            s.Position = position;
            int done = 0, n;
            while (done < buffer.Length && (n = s.Read(buffer, done, buffer.Length - done)) > 0)
                done += n;
            return done == buffer.Length;
        }
    }
}
