namespace WBFSe3.Wbfs
{
    /// <summary>
    /// A used-sector map: one flag a sector. Reading past the end gives false, so maps of
    /// different sector sizes can be walked side by side.
    /// </summary>
    public class WbfsUsage
    {
        private readonly bool[] used;

        public WbfsUsage(int count)
        {
            used = new bool[count];
        }

        public int Count
        {
            get { return used.Length; }
        }

        public bool this[int sector]
        {
            get { return sector >= 0 && sector < used.Length && used[sector]; }
            set { used[sector] = value; }
        }

        public int CountOnes()
        {
            int ones = 0;
            foreach (bool u in used)
                if (u) ones++;
            return ones;
        }
    }
}
