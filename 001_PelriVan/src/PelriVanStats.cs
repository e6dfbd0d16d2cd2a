/*
 * Scores how closely two scans' data agree over a range of positions. Compare takes a list of
 * scans and appends Global.NewScans to it. Only when exactly two scans result and the range spans
 * at least 3 does it dispatch on the StatType to Pearson, RelativeSlope or AbsoluteSlope; None
 * yields NaN. Each scorer turns start and each scan's offset into a first column index, takes n
 * columns, and returns NaN when that window falls outside either array. Data rows 0 and 1 are read
 * directly, and a set of 2 or more scores the difference between those two rows.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using PelriVan;

namespace PelriVan
{
    public class PelriVanStats
    {
        /// <summary>
        /// Declaration order fixes the cycle that NextStatType steps through.
        /// </summary>
        public enum StatType
        {
            Pearson,
            RelativeSlope,
            AbsoluteSlope,
            None
        }

        public static void NextStatType()
        {
            // Steps to the next value and wraps using the member count: with four members, None
            // (3) becomes (3 + 1) % 4 = 0, which is Pearson.
            Global.Settings.StatType = (PelriVanStats.StatType)(((int)Global.Settings.StatType + 1) % System.Enum.GetNames(typeof(PelriVanStats.StatType)).Length);
        }

        public static string NameOf(PelriVanStats.StatType st)
        {
            // Any value not matched here falls to the default arm and is shown as Pearson, the
            // same default Compare uses.
            return st switch
            {
                StatType.RelativeSlope => "Relative Slope",
                StatType.AbsoluteSlope => "Absolute Slope",
                StatType.None => "None",
                _ => "Pearson"
            };
        }

        public static double Pearson(float[,] dataX, float offsetX, float[,] dataY, float offsetY, float start, float end, int set)
        {
            // Offsets shift each scan so the same start lands on different columns; e.g. start 10
            // with offsetX 2.5 gives x0 = floor(7.5) = 7.
            int x0 = (int)(Math.Floor(start - offsetX));
            int y0 = (int)(Math.Floor(start - offsetY));
            // The 0.001 nudge makes a whole-number span count both ends: start 10 and end 14 give
            // ceil(4.001) = 5 columns.
            int n = (int)(Math.Ceiling(end + 0.001f - start));

            // With x0 = 7 and n = 5 the loop reads columns 7 to 11, and this test also requires
            // column 12 to exist; otherwise the result is NaN.
            if (x0 < 0 || y0 < 0 || x0 + n >= dataX.GetLength(1) || y0 + n >= dataY.GetLength(1))
            {
                return double.NaN;
            }

            double sumxy = 0;
            double sumx = 0;
            double sumy = 0;
            double sumxx = 0;
            double sumyy = 0;

            if (set < 2)    // Actual data values
            {
                for (int i = 0; i < n; i++)
                {
                    sumx += dataX[set, i + x0];
                    sumy += dataY[set, i + y0];
                    sumxy += dataX[set, i + x0] * dataY[set, i + y0];
                    sumxx += dataX[set, i + x0] * dataX[set, i + x0];
                    sumyy += dataY[set, i + y0] * dataY[set, i + y0];
                }
            }
            else            // Differential data, - labeled as 2, + = labeled as 3.
            {
                for (int i = 0; i < n; i++)
                {
                    sumx += dataX[1, i + x0] - dataX[0, i + x0];
                    sumy += dataY[1, i + y0] - dataY[0, i + y0];
                    sumxy += (dataX[1, i + x0] - dataX[0, i + x0]) * (dataY[1, i + y0] - dataY[0, i + y0]);
                    sumxx += (dataX[1, i + x0] - dataX[0, i + x0]) * (dataX[1, i + x0] - dataX[0, i + x0]);
                    sumyy += (dataY[1, i + y0] - dataY[0, i + y0]) * (dataY[1, i + y0] - dataY[0, i + y0]);
                }
            }

            // A zero variance term, meaning every value in the window is equal, would divide by
            // zero, so the score is 0 instead.
            if (n * sumxx - sumx * sumx == 0 || n * sumyy - sumy * sumy == 0)
            {
                return 0;
            }
            // If exactly one variance term comes out negative, Math.Sqrt of the product would give
            // NaN, so -1 is returned instead.
            if ((n * sumxx - sumx * sumx) * (n * sumyy - sumy * sumy) < 0)
            {
                return -1;
            }
            // Pearson r from running sums: (n·Σxy − Σx·Σy) / sqrt((n·Σxx − (Σx)²)(n·Σyy − (Σy)²)),
            // which falls between -1 and 1.
            return (n * sumxy - sumx * sumy) / Math.Sqrt((n * sumxx - sumx * sumx) * (n * sumyy - sumy * sumy));
        }


        /// <summary>
        /// Compares step-to-step changes of the two scans. Each of the n − 1 steps earns 1 when the
        /// two changes differ by at most Relative1, a linear partial score when they differ by at
        /// most Relative0, and 0 otherwise. The average is returned, and the per-step scores are
        /// passed out in data.
        /// </summary>
        public static double RelativeSlope(float[,] dataX, float offsetX, float[,] dataY, float offsetY, float start, float end, int set, out float[] data)
        {
            // data is assigned before the bounds check, so callers get null together with a NaN
            // result.
            data = null;
            int x0 = (int)(Math.Floor(start - offsetX));
            int y0 = (int)(Math.Floor(start - offsetY));
            int n = (int)(Math.Ceiling(end + 0.001f - start));

            if (x0 < 0 || y0 < 0 || x0 + n >= dataX.GetLength(1) || y0 + n >= dataY.GetLength(1))
            {
                return double.NaN;
            }

            float dx, dy, valid = 0;
            // Entries start at 0, which is the score for steps outside the Relative0 band.
            data = new float[n - 1];
            for (int i = 0; i < n - 1; i++)
            {
                if (set < 2)
                {
                    dx = dataX[set, x0 + i] - dataX[set, x0 + i + 1];
                    dy = dataY[set, y0 + i] - dataY[set, y0 + i + 1];
                }
                else      // Differential data, - labeled as 2 (dx=(X0-X1)), + = labeled as 3 (dx = (Y0-Y1)).
                {
                    dx = (dataX[0, x0 + i] - dataX[1, x0 + i]) - (dataX[0, x0 + i + 1] - dataX[1, x0 + i + 1]);
                    dy = (dataY[0, y0 + i] - dataY[1, y0 + i]) - (dataY[0, y0 + i + 1] - dataY[1, y0 + i + 1]);
                }

                if (Math.Abs(dx - dy) <= (float)Global.Settings.Relative1)
                {
                    data[i] = 1;
                    valid++;
                }
                else if (Math.Abs(dx - dy) <= (float)Global.Settings.Relative0)
                {
                    // Linear falloff between the thresholds: with Relative1 = 0.1 and Relative0 =
                    // 0.5, a gap of 0.3 scores (0.5 − 0.3) / 0.4 = 0.5.
                    data[i] = ((float)Global.Settings.Relative0 - Math.Abs(dx - dy)) / ((float)Global.Settings.Relative0 - (float)Global.Settings.Relative1);
                    valid += data[i];
                }
            }
            return valid / (n - 1);     // Added subtraction of 1 so it is consistent with Pearson. 1 is a 100% match
        }

        // Same as relative algorithm but binary scoring, no Yellow Zone.
        public static double AbsoluteSlope(float[,] dataX, float offsetX, float[,] dataY, float offsetY, float start, float end, int set, out float[] data)
        {
            data = null;
            int x0 = (int)(Math.Floor(start - offsetX));
            int y0 = (int)(Math.Floor(start - offsetY));
            int n = (int)(Math.Ceiling(end + 0.001f - start));

            // Unlike the other two scorers, this check only needs the last column read, x0 + n −
            // 1, to exist.
            if (x0 < 0 || y0 < 0 || x0 + n - 1 >= dataX.GetLength(1) || y0 + n - 1 >= dataY.GetLength(1))
            {
                return double.NaN;
            }

            float dx, dy, count = 0;
            data = new float[n - 1];
            for (int i = 0; i < n - 1; i++)
            {
                if (set < 2)
                {
                    dx = dataX[set, x0 + i] - dataX[set, x0 + i + 1];      // Relative slope between two scans
                    dy = dataY[set, y0 + i] - dataY[set, y0 + i + 1];
                }
                else
                {                                                          // Differential data, - labeled as 2, + = labeled as 3.
                    dx = (dataX[0, x0 + i] - dataX[1, x0 + i]) - (dataX[0, x0 + i + 1] - dataX[1, x0 + i + 1]);
                    dy = (dataY[0, y0 + i] - dataY[1, y0 + i]) - (dataY[0, y0 + i + 1] - dataY[1, y0 + i + 1]);
                }
                // Only direction counts. Math.Sign returns -1, 0 or 1, so a step matches when both
                // scans rise, both fall, or both stay flat.
                if (Math.Sign(dx) == Math.Sign(dy))
                {
                    data[i] = 1;
                    count++;
                }
                else
                {
                    data[i] = 0;
                }
            }
            // With n = 5 there are 4 steps, so 3 matching signs give 0.75.
            return count / (n - 1);          // Added subtraction of 1 so it is consistent with Pearson. 1 is a 100% match
        }


        public static double Compare(List<ScanClass> scans, List<SKPoint> offsets, float offsetSF, float start, float end, int set, StatType st, out float[] data)
        {
            data = null;
            // The NewScans are appended to the caller's own list, so the list passed in grows by
            // their count.
            for (int i = 0; i < Global.NewScans.Count; i++)
            {
                scans.Add(Global.NewScans[i]);
            }
            if (scans.Count != 2)
            {
                return double.NaN;
            }
            if (end - start < 3)     // Just one wavelength for comparison.
            {
                return double.NaN;
            }
            switch (st)
            {
                case StatType.None:
                    return double.NaN;
                case StatType.RelativeSlope:
                    // Only the Y of each offset is used, scaled by offsetSF into column units.
                    return RelativeSlope(scans[0].Data, offsets[0].Y * offsetSF, scans[1].Data, offsets[1].Y * offsetSF, start, end, set, out data);
                case StatType.AbsoluteSlope:
                    return AbsoluteSlope(scans[0].Data, offsets[0].Y * offsetSF, scans[1].Data, offsets[1].Y * offsetSF, start, end, set, out data);
                default:
                    return Pearson(scans[0].Data, offsets[0].Y * offsetSF, scans[1].Data, offsets[1].Y * offsetSF, start, end, set);
            }
        }
    }
}
