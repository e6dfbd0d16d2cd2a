/*
 * Measures how well two scans line up. Values are first normalized for the chosen view: the left
 * channel, the right channel or their difference. Rval gives the Pearson correlation of a window
 * of n samples on each side of one scan against the other scan shifted by an offset. MaxR tries
 * every offset from -20 to 20 and keeps the one whose overlap has the largest share of windows
 * with correlation above 0.95.
 */
namespace PelriVan
{
    class Congruence
    {
        static float ValueNormalized(ViewType type, ScanClass scan, int idx) => type switch
        {
            ViewType.Left => (scan.Data[0, idx] - 34) / 4,
            ViewType.Right => (scan.Data[1, idx] - 34) / 4,
            ViewType.Delta => (scan.Data[1, idx] - scan.Data[0, idx]) / 2,
            _ => 0
        };

        internal static int n = 4;
        internal static double Rval(ViewType type, int idx, int off, ScanClass ScanA, ScanClass ScanB)
        {
            double Exy = 0, Ex = 0, Ey = 0, Ex2 = 0, Ey2 = 0;

            // The window covers idx - n to idx + n inclusive in A, and the same positions shifted
            // by -off in B. That is 2n+1 samples, nine while n is 4.
            for (int i = idx - n; i < idx + n + 1; i++)
            {
                Exy += ValueNormalized(type, ScanA, i) * ValueNormalized(type, ScanB, i - off);
                Ex += ValueNormalized(type, ScanA, i);
                Ey += ValueNormalized(type, ScanB, i - off);
                Ex2 += ValueNormalized(type, ScanA, i) * ValueNormalized(type, ScanA, i);
                Ey2 += ValueNormalized(type, ScanB, i - off) * ValueNormalized(type, ScanB, i - off);
            }

            if (((2 * n + 1) * Ex2 - Ex * Ex) * ((2 * n + 1) * Ey2 - Ey * Ey) > 0)
                return ((2 * n + 1) * Exy - Ex * Ey) / Math.Sqrt(((2 * n + 1) * Ex2 - Ex * Ex) * ((2 * n + 1) * Ey2 - Ey * Ey));
            // Returned when either window has no spread (e.g. all values equal), because the
            // correlation is undefined then.
            return -1;
        }

        public static double MaxR(ViewType type, out int maxIdx, ScanClass ScanA, ScanClass ScanB)
        {
            maxIdx = 0;
            double maxR = -1;

            for (int off = -20; off < 21; off++)
            {
                double curR = 0;
                // Keeps every window inside both scans: i - n >= 0 in A and i - off - n >= 0 in B.
                // Data.Length / 2 is the sample count (a segmental scan's Length also counts its gap).
                int start = Math.Max(n, off + n);
                int end = Math.Min(ScanA.Data.Length / 2 - n - 1, ScanB.Data.Length / 2 + off - n - 1);

                double covered = 0;
                for (int i = start; i < end; i++)
                {
                    double val = Rval(type, i, off, ScanA, ScanB);
                    if (val > 0.95)
                        covered++;
                    curR += val;
                }
                // The score is the fraction of windows above 0.95, e.g. 30 of 60 gives 0.5. The
                // strict > keeps the first offset tried when scores tie.
                curR = covered / (end - start);
                if (curR > maxR)
                {
                    maxR = curR;
                    maxIdx = off;
                }
            }
            return maxR;
        }
    }

}
