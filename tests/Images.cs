using System;
using System.IO;
using System.Linq;
using Xunit;

// The tests share the drive cache, the drive folder and the console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WBFSSync.Tests
{
    /// <summary>
    /// Makes the disc and partition images the tests use, as sparse files in a folder of their
    /// own; the drive images sit in the folder named by WIN32_DRIVES (the Windows stand-in).
    /// A made disc has an update partition (sectors 10-21) and a game partition (from sector
    /// 7936, or past the single layer size when it is double layer) with 100 sectors of data.
    /// </summary>
    static class Images
    {
        public const int Sector = 0x8000;
        public const long UpdateOffset = 0x50000;
        public const long SingleGameOffset = 0xF800000;
        public const long DoubleGameOffset = 0x118200000;
        public const long DataOffset = 0x20000, UpdateSize = 0x40000, GameSize = 0x300000;

        public static readonly string Root = Path.Combine(Path.GetTempPath(), "wbfssync-tests");
        public static readonly string Drives = Path.Combine(Root, "drives");

        /// <summary>
        /// Each run starts from an empty folder, removing what the last one left.
        /// </summary>
        static Images()
        {
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            Directory.CreateDirectory(Drives);
            Environment.SetEnvironmentVariable("WIN32_DRIVES", Drives);
        }

        /// <summary>
        /// A fresh folder for one test.
        /// </summary>
        public static string Folder(string name)
        {
            string path = Path.Combine(Root, name);
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// A blank (all zero) sparse drive image for a letter.
        /// </summary>
        public static string Drive(char letter, long size = 2L << 30)
        {
            string path = Path.Combine(Drives, letter + ".img");
            File.Delete(path);
            using (FileStream fs = File.Create(path))
                fs.SetLength(size);
            return path;
        }

        public static string Iso(string folder, string code, string title, bool doubleLayer = false, int seed = 1)
        {
            string path = Path.Combine(folder, code + ".iso");
            long game = doubleLayer ? DoubleGameOffset : SingleGameOffset;
            Random random = new Random(seed);
            using (FileStream fs = File.Create(path))
            {
                fs.SetLength((doubleLayer ? 286864L : 143432L) * Sector);
                foreach (int s in Used(doubleLayer, true))
                {
                    byte[] data = new byte[Sector];
                    random.NextBytes(data);
                    Write(fs, (long)s * Sector, data);
                }
                byte[] header = new byte[0x100];
                System.Text.Encoding.ASCII.GetBytes(code).CopyTo(header, 0);
                Be32(header, 0x18, 0x5D1C9EA3);
                System.Text.Encoding.ASCII.GetBytes(title).CopyTo(header, 0x20);
                Write(fs, 0, header);
                Write(fs, 0x40000, Be(2, 0x40020 >> 2, 0, 0, 0, 0, 0, 0));
                Write(fs, 0x40020, Be((uint)(UpdateOffset >> 2), 1, (uint)(game >> 2), 0));
                Write(fs, UpdateOffset + 0x2B8, Be(DataOffset >> 2, UpdateSize >> 2));
                Write(fs, game + 0x2B8, Be(DataOffset >> 2, GameSize >> 2));
            }
            return path;
        }

        /// <summary>
        /// The Wii sectors a made disc uses: the header area, the game partition and, when asked,
        /// the update partition.
        /// </summary>
        public static int[] Used(bool doubleLayer, bool update)
        {
            int game = (int)((doubleLayer ? DoubleGameOffset : SingleGameOffset) / Sector);
            return Enumerable.Range(0, 10)
                .Concat(update ? Enumerable.Range(10, 12) : new int[0])
                .Concat(Enumerable.Range(game, (int)((DataOffset + GameSize) / Sector))).ToArray();
        }

        /// <summary>
        /// A CISO of the given sectors of a disc image, one 0x8000-byte block a sector.
        /// </summary>
        public static string Ciso(string iso, int[] sectors)
        {
            string path = Path.ChangeExtension(iso, ".ciso");
            using (FileStream fs = File.Create(path))
            {
                byte[] header = new byte[Sector];
                System.Text.Encoding.ASCII.GetBytes("CISO").CopyTo(header, 0);
                BitConverter.GetBytes(Sector).CopyTo(header, 4);
                foreach (int s in sectors)
                    header[8 + s] = 1;
                fs.Write(header, 0, Sector);
                foreach (int s in sectors.OrderBy(s => s))
                    fs.Write(ReadSector(iso, s), 0, Sector);
            }
            return path;
        }

        public static byte[] ReadSector(string file, int sector)
        {
            byte[] data = new byte[Sector];
            using (FileStream fs = File.OpenRead(file))
            {
                fs.Position = (long)sector * Sector;
                fs.Read(data, 0, Sector);
            }
            return data;
        }

        /// <summary>
        /// Asserts that two disc images hold the same bytes in the given sectors.
        /// </summary>
        public static void SameSectors(string expected, string actual, int[] sectors)
        {
            foreach (int s in sectors)
                Assert.True(ReadSector(expected, s).SequenceEqual(ReadSector(actual, s)), "sector " + s);
        }

        static void Write(FileStream fs, long position, byte[] data)
        {
            fs.Position = position;
            fs.Write(data, 0, data.Length);
        }

        static byte[] Be(params long[] values)
        {
            byte[] b = new byte[values.Length * 4];
            for (int i = 0; i < values.Length; i++)
                Be32(b, i * 4, (uint)values[i]);
            return b;
        }

        static void Be32(byte[] b, int i, uint v)
        {
            b[i] = (byte)(v >> 24);
            b[i + 1] = (byte)(v >> 16);
            b[i + 2] = (byte)(v >> 8);
            b[i + 3] = (byte)v;
        }
    }
}
