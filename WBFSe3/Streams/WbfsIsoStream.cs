namespace WBFSe3.Streams
{
    #region Using directives

    using System;
    using System.IO;

    using WBFSe3.Wbfs;

    #endregion Using directives

    /// <summary>
    /// A plain disc image file, in Wii sectors; what lies past its end reads as zeros.
    /// </summary>
    internal class WbfsIsoStream : WbfsStream
    {
        private readonly FileStream file;

        public WbfsIsoStream(FileStream file)
        {
            this.file = file;
        }

        public override int SectorSize
        {
            get { return WbfsHelper.WiiSectorSize; }
        }

        public override long Length
        {
            get { return file.Length; }
        }

        public override void ReadSector(int sector, byte[] buffer, int offset)
        {
            file.Position = (long)sector * SectorSize;
            int done = 0, n;
            while (done < SectorSize && (n = file.Read(buffer, offset + done, SectorSize - done)) > 0)
                done += n;
            Array.Clear(buffer, offset + done, SectorSize - done);
        }

        public override void WriteSector(int sector, byte[] buffer, int offset)
        {
            file.Position = (long)sector * SectorSize;
            file.Write(buffer, offset, SectorSize);
        }

        public override void SetLength(long value)
        {
            file.SetLength(value);
        }

        protected override void Dispose(bool disposing)
        {
            file.Dispose();
            base.Dispose(disposing);
        }
    }
}
