/*
 * Round-trips Wii disc images through the scrub format and checks the integer codes ScrubDisc
 * returns. Each case builds a sample ISO with Images and converts it with CreateScrub, with
 * CreateScrubFromCISO or through a WBFS partition. Unscrub then extracts the result,
 * Images.SameSectors compares the kept sectors and Zero checks that dropped sectors come back
 * blank. A return of 0 means success, and each negative code marks one refusal: a file that is not
 * a scrub, a rejected header field, a file that is not CISO, or a cancelled progress indicator.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace WBFSSync.Tests
{
    /// <summary>
    /// ScrubDisc, called as DevConsole's Operations.cs calls it.
    /// </summary>
    public class ScrubDiscTests
    {
        /// <summary>
        /// Expected scrub size without sector data: 0x14 header bytes plus a map of one bit per
        /// sector over 143432 sectors, rounded up to whole bytes. (143432 + 7) / 8 = 17929, so the
        /// constant is 20 + 17929 = 17949.
        /// </summary>
        const int HeaderAndMap = 0x14 + (143432 + 7) / 8;

        /// <summary>
        /// Open, Extract and Close run in this order on one ScrubDisc. Any nonzero code stops the
        /// test at its assert, and the ISO path is returned so a call can be nested inside a
        /// comparison.
        /// </summary>
        static string Unscrub(string scrub, string iso)
        {
            ScrubDisc disc = new ScrubDisc();
            Assert.Equal(0, disc.Open(scrub, false));
            Assert.Equal(0, disc.Extract(iso, new ProgressIndicator()));
            disc.Close();
            return iso;
        }

        /// <summary>
        /// Every byte of each listed sector must be zero; an empty array checks nothing.
        /// </summary>
        static void Zero(string iso, int[] sectors)
        {
            foreach (int s in sectors)
                Assert.All(Images.ReadSector(iso, s), b => Assert.Equal(0, b));
        }

        [Fact]
        public void ScrubKeepsTheSelectedPartitions()
        {
            string dir = Images.Folder("scrub");
            string iso = Images.Iso(dir, "RABC01", "First Game");
            // update holds the sectors in the full list but not in the game list, which are the
            // ones a game-only scrub should drop.
            int[] game = Images.Used(false, false), all = Images.Used(false, true), update = all.Except(game).ToArray();
            PartitionSelection[] selections = { PartitionSelection.OnlyGamePartition, PartitionSelection.RemoveUpdatePartition, PartitionSelection.AllPartitions };
            foreach (PartitionSelection selection in selections)
            {
                string scrub = Path.Combine(dir, selection + ".syncscrub");
                Assert.Equal(0, ScrubDisc.CreateScrub(iso, scrub, new ProgressIndicator(), selection));
                // OnlyGamePartition and RemoveUpdatePartition are both expected to keep only the
                // game sectors of this image.
                int[] kept = selection == PartitionSelection.AllPartitions ? all : game;
                // A scrub of N kept sectors is 17949 + N * Images.Sector bytes; the long cast
                // keeps the product out of int range.
                Assert.Equal(HeaderAndMap + (long)kept.Length * Images.Sector, new FileInfo(scrub).Length);

                string back = Unscrub(scrub, Path.Combine(dir, selection + ".iso"));
                // Extraction restores the full image length and fills dropped sectors instead of
                // leaving the file short.
                Assert.Equal(new FileInfo(iso).Length, new FileInfo(back).Length);
                Images.SameSectors(iso, back, kept);
                if (selection != PartitionSelection.AllPartitions)
                    Zero(back, update);
            }
        }

        [Fact]
        public void OpenChecksIdentificationAndVersion()
        {
            string dir = Images.Folder("ident");
            string iso = Images.Iso(dir, "RABC01", "First Game");
            string scrub = Path.Combine(dir, "s.syncscrub");
            Assert.Equal(0, ScrubDisc.CreateScrub(iso, scrub, new ProgressIndicator(), PartitionSelection.OnlyGamePartition));
            Assert.Equal(0, ScrubDisc.IsScrubDisc(scrub));
            Assert.Equal(-2001, ScrubDisc.IsScrubDisc(iso));
            Assert.Equal(-2001, new ScrubDisc().Open(iso, false));

            using (FileStream fs = File.OpenWrite(scrub))
            {
                // Overwriting byte 8 leaves IsScrubDisc at 0 but makes Open return -2002, so Open
                // reads more of the header than IsScrubDisc does.
                fs.Position = 8;
                fs.WriteByte(7);
            }
            Assert.Equal(0, ScrubDisc.IsScrubDisc(scrub));
            Assert.Equal(-2002, new ScrubDisc().Open(scrub, false));
        }

        [Fact]
        public void UpdateScrubRewritesOnlyScrubs()
        {
            string dir = Images.Folder("update");
            string iso = Images.Iso(dir, "RABC01", "First Game");
            string scrub = Path.Combine(dir, "s.syncscrub");
            Assert.Equal(0, ScrubDisc.CreateScrub(iso, scrub, new ProgressIndicator(), PartitionSelection.OnlyGamePartition));
            Assert.Equal(0, ScrubDisc.UpdateScrub(scrub));
            Images.SameSectors(iso, Unscrub(scrub, Path.Combine(dir, "back.iso")), Images.Used(false, false));

            string plain = Path.Combine(dir, "plain.bin");
            File.WriteAllText(plain, "not a scrub");
            // A file that fails identification is refused with -2001 and not rewritten, as the
            // content check after it shows.
            Assert.Equal(-2001, ScrubDisc.UpdateScrub(plain));
            Assert.Equal("not a scrub", File.ReadAllText(plain));
        }

        [Fact]
        public void CisoGivesAnIsoAndAScrub()
        {
            string dir = Images.Folder("ciso");
            string iso = Images.Iso(dir, "RABC01", "First Game");
            int[] stored = Images.Used(false, true);
            // Only the sectors in stored go into the CISO, so those are the sectors compared after
            // each conversion.
            string ciso = Images.Ciso(iso, stored);

            string fromCiso = Path.Combine(dir, "g.iso");
            Assert.Equal(0, ScrubDisc.ExtractCISO(ciso, fromCiso, new ProgressIndicator()));
            Assert.Equal(new FileInfo(iso).Length, new FileInfo(fromCiso).Length);
            Images.SameSectors(iso, fromCiso, stored);

            string scrub = Path.Combine(dir, "g.syncscrub");
            Assert.Equal(0, ScrubDisc.CreateScrubFromCISO(ciso, scrub, new ProgressIndicator()));
            Assert.Equal(HeaderAndMap + (long)stored.Length * Images.Sector, new FileInfo(scrub).Length);
            Images.SameSectors(iso, Unscrub(scrub, Path.Combine(dir, "g2.iso")), stored);

            Assert.Equal(-2003, ScrubDisc.ExtractCISO(iso, Path.Combine(dir, "x.iso"), new ProgressIndicator()));
        }

        [Fact]
        public void ScrubRoundTripsThroughAPartition()
        {
            string dir = Images.Folder("scrub-wbfs");
            string iso = Images.Iso(dir, "RABC01", "First Game");
            Images.Drive('E');
            Assert.Equal(0, WBFSDevice.Format("E:\\"));
            WBFSDevice wbfs = new WBFSDevice();
            Assert.Equal(0, wbfs.Open("E:\\", false));
            Assert.Equal(0, wbfs.AddDisc(iso, new ProgressIndicator(), false));

            string scrub = Path.Combine(dir, "from-disc.syncscrub");
            // This CreateScrub overload takes a disc on the partition and no PartitionSelection.
            Assert.Equal(0, ScrubDisc.CreateScrub(wbfs.GetDiscByCode("RABC01"), scrub, new ProgressIndicator()));
            // Deleting the disc first lets the next AddDisc from the scrub add it again instead of
            // meeting a code that already exists.
            Assert.Equal(0, wbfs.GetDiscByCode("RABC01").Delete());

            ScrubDisc disc = new ScrubDisc();
            Assert.Equal(0, disc.Open(scrub, false));
            // AddDisc also accepts an opened ScrubDisc, which is closed only after the copy
            // returns; the name read back shows that the header came through.
            Assert.Equal(0, wbfs.AddDisc(disc, new ProgressIndicator(), false));
            disc.Close();
            Assert.Equal("First Game", wbfs.GetDiscByCode("RABC01").Name);
            string back = Path.Combine(dir, "back.iso");
            Assert.Equal(0, wbfs.ExtractDisc(back, wbfs.GetDiscByCode("RABC01"), new ProgressIndicator()));
            wbfs.Close();
            Images.SameSectors(iso, back, Images.Used(false, false));
        }

        [Fact]
        public void CancelAbortsEveryConversion()
        {
            string dir = Images.Folder("cancel");
            string iso = Images.Iso(dir, "RABC01", "First Game");
            string scrub = Path.Combine(dir, "s.syncscrub");
            Assert.Equal(0, ScrubDisc.CreateScrub(iso, scrub, new ProgressIndicator(), PartitionSelection.OnlyGamePartition));
            // Cancel is set before any call, so each conversion is expected to stop with -2006.
            ProgressIndicator cancel = new ProgressIndicator { Cancel = true };

            Assert.Equal(-2006, ScrubDisc.CreateScrub(iso, Path.Combine(dir, "c.syncscrub"), cancel, PartitionSelection.AllPartitions));
            Assert.Equal(-2006, ScrubDisc.ExtractCISO(Images.Ciso(iso, Images.Used(false, false)), Path.Combine(dir, "c.iso"), cancel));
            ScrubDisc disc = new ScrubDisc();
            Assert.Equal(0, disc.Open(scrub, false));
            Assert.Equal(-2006, disc.Extract(Path.Combine(dir, "c2.iso"), cancel));
            disc.Close();
        }
    }
}
