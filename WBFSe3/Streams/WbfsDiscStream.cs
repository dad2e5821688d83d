namespace WBFSe3.Streams
{
    #region Using directives

    using System;

    using WBFSe3.IO;
    using WBFSe3.Wbfs;

    #endregion Using directives

    /// <summary>
    /// A disc inside a WBFS partition: sector j of the stream is the WBFS sector its table names,
    /// zeros when the table holds 0. Writing a sector that is not stored takes a free one.
    /// </summary>
    internal class WbfsDiscStream : WbfsStream
    {
        private const int ERROR_DISK_FULL = 112;

        private readonly WbfsDevice device;
        private readonly ushort[] table;
        private readonly bool ownsDevice;

        public WbfsDiscStream(WbfsDevice device, ushort[] table, bool ownsDevice)
        {
            this.device = device;
            this.table = table;
            this.ownsDevice = ownsDevice;
        }

        public override int SectorSize
        {
            get { return device.WbfsSectorSize; }
        }

        public override long Length
        {
            get { return (long)table.Length * device.WbfsSectorSize; }
        }

        public override void ReadSector(int sector, byte[] buffer, int offset)
        {
            if (sector < table.Length && table[sector] != 0)
                device.ReadSector(table[sector], buffer, offset);
            else
                Array.Clear(buffer, offset, SectorSize);
        }

        /// <summary>
        /// Reads only the disk sectors that hold the bytes asked for, not whole WBFS sectors: the
        /// disc header and partition tables are a few small reads.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            count = (int)Math.Max(0, Math.Min(count, Length - Position));
            for (int done = 0, n; done < count; done += n, Position += n)
            {
                int sector = (int)(Position / SectorSize), inSector = (int)(Position % SectorSize);
                n = Math.Min(count - done, SectorSize - inSector);
                if (table[sector] == 0)
                    Array.Clear(buffer, offset + done, n);
                else
                    device.Read((long)table[sector] * SectorSize + inSector, buffer, offset + done, n);
            }
            return count;
        }

        public override void WriteSector(int sector, byte[] buffer, int offset)
        {
            if (table[sector] == 0 && (table[sector] = device.AllocSector()) == 0)
                throw new WbfsIOException(ERROR_DISK_FULL);
            device.WriteSector(table[sector], buffer, offset);
        }

        protected override void Dispose(bool disposing)
        {
            if (ownsDevice)
                device.Close();
            base.Dispose(disposing);
        }
    }
}
