/*
 * Holds one scan as a 2 × N float grid, row 0 the left side and row 1 the right. The grid is built
 * from a packaged sample file, reading lists, an OleDb or SQL Server row, an import adapter or a
 * versioned binary stream. Most builders apply a seven-point moving average that leaves three raw
 * columns at each end of a run, and a segmental scan keeps two runs split at SegmentalIndex. Save
 * posts the scan through Global.API and falls back to a local SQLite insert. Text summaries and
 * SkiaSharp line and bar drawings read the grid, partly through caches that CalcDeltaDT and
 * CalcBars fill once.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Data.SqlClient;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Plugin.Maui.Audio;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OleDb;
using System.Drawing;
using System.Globalization;
using System.Text;
using static Microsoft.Maui.ApplicationModel.Permissions;
using static PdfPrintCore.PdfPrint;

namespace PelriVan
{
    public partial class ScanClass
    {
        public Guid ScanID { get; set; }
        public DateTime ScanDateTime { get; set; }
        public string Comment { get; set; } = "";
        public string Listing { get; set; } = "";
        public string Note { get; set; } = "";
        public string UserComment { get; set; } = "";
        /// <summary>
        /// Readings are indexed as [side, column], with row 0 the left side and row 1 the right, as
        /// GetStats and the L and R labels of GetStatString read them. Data.Length is twice the
        /// column count, which is why code across the class divides it by 2.
        /// </summary>
        public float[,] Data { get; set; } = new float[0, 0];
        /// <summary>
        /// Fossa and MCT use NaN for "no value". Save sends NaN as null, db_save stores it as
        /// DBNull, and IsSame treats two NaNs as equal. GetDetailString shows a negative value with
        /// R and any other value with L.
        /// </summary>
        public float Fossa { get; set; }
        public float MCT { get; set; }
        /// <summary>
        /// Set only by the sample-file constructor. GetDetailString then returns a fixed label
        /// instead of the scan details.
        /// </summary>
        public bool Normal;
        /// <summary>
        /// These are unconverted left and right readings. Recalculate turns them into Data, but
        /// only when both lists are non-empty.
        /// </summary>
        public List<int> RawLefts = new List<int>();
        public List<int> RawRights = new List<int>();
        /// <summary>
        /// RawAmbient and RawReference feed Recalculate: the reference is subtracted from every raw
        /// reading and from the ambient value before scaling.
        /// </summary>
        public int RawAmbient;
        public int RawReference;
        public bool Pre { get; set; }
        /// <summary>
        /// Save sets this on a Pre scan in Global.Patient.Scans when it stores a Post scan on the
        /// same day.
        /// </summary>
        public bool PreWhenPost { get; set; }
        public bool Pat { get; set; }
        public bool Composite { get; set; }
        public Guid ScannedBy { get; set; }
        /// <summary>
        /// Recalculate matches this against Global.Scanners[].Serial to pick the calibration arrays
        /// sf and os. The stream format stores it as a 32-bit unsigned value.
        /// </summary>
        public long ScannerSerial { get; set; }
        /// <summary>
        /// A count of half-columns that DrawScanLines uses to set its vertical scale. Without a
        /// break it is Data.Length, twice the column count. For a segmental scan it is (Data.Length
        /// - SegmentalIndex) * 2, so 100 columns split at 40 give (200 - 40) * 2 = 320, leaving
        /// room for a gap as long as the second run.
        /// </summary>
        public int Length
        {
            get
            {
                if ( SegmentalIndex == 0 )
                    return Data.Length;
                else
                    return ( Data.Length - SegmentalIndex ) * 2;
            }
        }
        /// <summary>
        /// The column where the second run of a segmental scan starts; 0 means a single run.
        /// Smoothing windows, line paths and bar mapping all stop at this column instead of
        /// crossing it.
        /// </summary>
        public int SegmentalIndex { get; set; }
        /// <summary>
        /// True past 256 half-counts, which for a single run means more than 128 columns. CalcBars
        /// then lays out 25 bars instead of 7.
        /// </summary>
        public bool Full
        {
            get { return Length > 256; }
        }

        /// <summary>
        /// Holds each column's distance from its own side's mean, filled by CalcDeltaDT. An empty
        /// array means it has not been computed yet.
        /// </summary>
        private float[,] DeltaDTData = new float[0, 0];
        /// <summary>
        /// The two side means behind DeltaDTData. DrawScanLines draws its band lines only when this
        /// has both entries.
        /// </summary>
        private float[] DeltaDTAverage = [ ];
        /// <summary>
        /// Per-bar peaks built by CalcBars, shaped [2, 25] or [2, 7]. Row 0 holds left-over-right
        /// differences and row 1 right-over-left. The array stays empty until first use, and
        /// CalcBars does nothing while it is non-empty.
        /// </summary>
        public float[,] BarsDelta = new float[0, 0];
        /// <summary>
        /// The highest reading of each side per bar, filled alongside BarsDelta. A bar with both
        /// entries 0 received no column, and DrawScanBars skips it.
        /// </summary>
        public float[,] BarsDT = new float[0, 0];
        /// <summary>
        /// The mean of left minus right, subtracted in CalcBars when Global.Settings.CenterBarGraph
        /// is set; otherwise 0.
        /// </summary>
        private float deltaAvg;

        // 1415,1439 approx. biggest square resize
        private const float SpineWidth = 1415;
        private const float SpineHeight = 1439;
        /// <summary>
        /// Equals SpineWidth / SpineHeight, 1415 / 1439 ≈ 0.98332. DrawScanBars keeps this
        /// width-to-height ratio for the spine picture.
        /// </summary>
        private const float aspectImage = 0.9833217f;
        /// <summary>
        /// Each trio below gives, as fractions of the full picture height, a group's first bar top,
        /// the step between its bars and its bar height. The C trio serves bars 0 to 6, the T trio
        /// bars 7 to 18 and the L trio bars 19 onward.
        /// </summary>
        private const float BarGraphCO = 0.0055594165f;
        private const float BarGraphCS = 0.0257123f;
        private const float BarGraphCH = 0.017373176f;
        private const float BarGraphTO = 0.18624045f;
        private const float BarGraphTS = 0.042390548f;
        private const float BarGraphTH = 0.027102154f;
        private const float BarGraphLO = 0.69562197f;
        private const float BarGraphLS = 0.0514246f;
        private const float BarGraphLH = 0.029881863f;
        /// <summary>
        /// Half the gap left around the picture's centre line, as a fraction of the picture width.
        /// Left bars end at MidX minus this gap and right bars start at MidX plus it.
        /// </summary>
        private const float BarGraphCenter = 0.04310954f;
        /// <summary>
        /// The width of a full-scale bar as a fraction of the picture width, with BarGraphMinWidth
        /// as the width at zero. A bar at half scale is therefore 0.02737 + 0.5 × (0.39364 -
        /// 0.02737) ≈ 0.2105 of the picture width.
        /// </summary>
        private const float BarGraphWidth = 0.39363956f;
        private const float BarGraphMinWidth = 0.027373176f;

        /// <summary>
        /// Leaves every field at its initialiser. Data is then an empty grid, which GetStatString
        /// reports as "No Scan" and DrawScan skips.
        /// </summary>
        public ScanClass()
        {
        }

        public ScanClass(int length)
        {
            Normal = true;
            // Splitting on both CR and LF with RemoveEmptyEntries accepts either line ending and
            // drops blank lines.
            string[] items = ( new StreamReader( Task.Run( ( ) => Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync( "Normal.txt" ) ).GetAwaiter( ).GetResult( ) ) ).ReadToEnd( ).Split( new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries );
            if ( length == 0 )
                length = items.Length * 2;

            Data = new float[ 2, length / 2 ];
            for ( int i = 0; i < length / 2; i++ )
            {
                string[] sub = items[ i % items.Length ].Split( ',' );
                Data[ 0, i ] = float.Parse( sub[ 0 ], Global.USStyle );
                Data[ 1, i ] = float.Parse( sub[ 1 ], Global.USStyle );
            }
            Comment = "Normal Example";
            ScanDateTime = DateTime.MinValue;
            Pat = false;
            Pre = false;
            Composite = false;
            ScanID = Guid.Empty;
            // NaN here keeps GetDetailString from adding F: and M: parts.
            Fossa = float.NaN;
            MCT = float.NaN;
            PreWhenPost = false;
            Note = "";
            Listing = "";
            ScannedBy = Guid.Empty;
            ScannerSerial = 0;
        }

        /// <summary>
        /// Builds Data from paired reading lists and changes those lists in place. Without a break
        /// it drops the first and last reading, reverses the order and smooths. With segmentalBreak
        /// b it removes the two readings at b - 1 and b, then the first and last, leaving b - 2
        /// readings before the break. After reversal the later run comes first, and SegmentalIndex
        /// is its length. With 20 readings and b = 8, 16 remain: 6 before the break and 10 after,
        /// so SegmentalIndex = 10.
        /// </summary>
        public ScanClass(List<float> leftC, List<float> rightC, int segmentalBreak)
        {
            if (segmentalBreak == 0)
            {

                //Remove extra at start;
                leftC.RemoveAt(0);
                rightC.RemoveAt(0);

                //Remove extra at end;
                leftC.RemoveAt(leftC.Count - 1);
                rightC.RemoveAt(rightC.Count - 1);

                // Reversal puts the last reading in column 0, which DrawScanLines draws at the
                // top.
                leftC.Reverse();
                rightC.Reverse();


                Data = new float[2, leftC.Count];

                // The first three and last three columns have no full seven-wide window, so they
                // keep their raw values.
                for (int i = 0; i < 3; i++)
                {
                    Data[0, i] = leftC[i];
                    Data[1, i] = rightC[i];
                }


                // A seven-point moving average centred on i that reads the untouched lists, so
                // every output averages raw neighbours rather than already-smoothed ones. Column
                // 10, for example, is the mean of readings 7 to 13.
                for (int i = 3; i < leftC.Count - 3; i++)
                {
                    Data[0, i] = (leftC[i - 3] + leftC[i - 2] + leftC[i - 1] + leftC[i] + leftC[i + 1] + leftC[i + 2] + leftC[i + 3]) / 7;
                    Data[1, i] = (rightC[i - 3] + rightC[i - 2] + rightC[i - 1] + rightC[i] + rightC[i + 1] + rightC[i + 2] + rightC[i + 3]) / 7;
                }

                for (int i = leftC.Count - 3; i < leftC.Count; i++)
                {
                    Data[0, i] = leftC[i];
                    Data[1, i] = rightC[i];
                }
            }
            else
            {
                // Removing at b - 1 twice takes out the readings originally at b - 1 and b,
                // because the second removal sees the list shifted down by one.
                leftC.RemoveAt(segmentalBreak-1);
                leftC.RemoveAt(segmentalBreak-1);

                leftC.RemoveAt(0);

                //Remove extra at End
                leftC.RemoveAt(leftC.Count - 1);

                rightC.RemoveAt(segmentalBreak-1);
                rightC.RemoveAt(segmentalBreak - 1);

                //Remove extra at Start
                rightC.RemoveAt(0);
                //Remove extra at End;
                rightC.RemoveAt(rightC.Count - 1);
                // Computed before reversal as the count after trimming minus the b - 2 readings
                // before the break. That is the length of the run that reversal moves to the
                // front.
                SegmentalIndex = leftC.Count-(segmentalBreak-2);

                leftC.Reverse();
                rightC.Reverse();

                Data = new float[2, leftC.Count];

                for (int i = 0; i < 3; i++)
                {
                    Data[0, i] = leftC[i];
                    Data[1, i] = rightC[i];
                }


                // Each run is smoothed on its own. The window stops three columns short of
                // SegmentalIndex on both sides, so no average mixes readings from the two runs.
                for (int i = 3; i < SegmentalIndex - 3; i++)
                {
                    Data[0, i] = (leftC[i - 3] + leftC[i - 2] + leftC[i - 1] + leftC[i] + leftC[i + 1] + leftC[i + 2] + leftC[i + 3]) / 7;
                    Data[1, i] = (rightC[i - 3] + rightC[i - 2] + rightC[i - 1] + rightC[i] + rightC[i + 1] + rightC[i + 2] + rightC[i + 3]) / 7;
                }
                for (int i = SegmentalIndex - 3; i < SegmentalIndex; i++)
                {
                    Data[0, i] = leftC[i];
                    Data[1, i] = rightC[i];
                }

                // The three columns after the break stay raw, mirroring the three before it.
                for (int i = SegmentalIndex; i < SegmentalIndex + 3; i++)
                {
                    Data[0, i] = leftC[i];
                    Data[1, i] = rightC[i];
                }

                for (int i = SegmentalIndex + 3; i < leftC.Count - 3; i++)
                {
                    Data[0, i] = (leftC[i - 3] + leftC[i - 2] + leftC[i - 1] + leftC[i] + leftC[i + 1] + leftC[i + 2] + leftC[i + 3]) / 7;
                    Data[1, i] = (rightC[i - 3] + rightC[i - 2] + rightC[i - 1] + rightC[i] + rightC[i + 1] + rightC[i + 2] + rightC[i + 3]) / 7;
                }
                for (int i = leftC.Count - 3; i < leftC.Count; i++)
                {
                    Data[0, i] = leftC[i];
                    Data[1, i] = rightC[i];
                }
            }
        }

        /// <summary>
        /// Returns whether the measured content matches: Length, Fossa, MCT, Composite,
        /// ScanDateTime, SegmentalIndex and every Data value. MetaSame separately reports whether
        /// the texts, Pre, Pat, ScannedBy and ScannerSerial match. MetaSame does not affect the
        /// return value, and it is set before any early return.
        /// </summary>
        public bool IsSame(ScanClass CompareScan, out bool MetaSame)
        {
            MetaSame = (CompareScan.Comment == Comment);
            MetaSame &= (CompareScan.Listing == Listing);
            MetaSame &= (CompareScan.Note == Note);
            MetaSame &= (CompareScan.Pre == Pre);
            MetaSame &= (CompareScan.Pat == Pat);
            MetaSame &= (CompareScan.ScannedBy == ScannedBy);
            MetaSame &= (CompareScan.ScannerSerial == ScannerSerial);

            if (CompareScan.Length != Length) return false;
            // Two NaNs count as a match only when both sides are NaN. One NaN against a number
            // fails the != test, since NaN is unequal to everything, and the method returns false.
            if (!(float.IsNaN(Fossa) && float.IsNaN(CompareScan.Fossa)))
                if (CompareScan.Fossa != Fossa)
                    return false;

            if (!(float.IsNaN(CompareScan.MCT) && float.IsNaN(MCT)))
                if (CompareScan.MCT != MCT)
                    return false;

            if (CompareScan.Composite != Composite) return false;
            if (CompareScan.ScanDateTime != ScanDateTime) return false;
            if (CompareScan.SegmentalIndex != SegmentalIndex) return false;
            bool allEqual = true;

            // Equal Length and SegmentalIndex imply equal column counts, so CompareScan.Data can
            // be indexed with this scan's count. The loop stops at the first differing column.
            for (int i = 0; i < Data.GetLength(1) && allEqual; i++)
                allEqual &= (Data[ 0, i ] == CompareScan.Data[ 0, i ]) && (Data[ 1, i ] == CompareScan.Data[ 1, i ]);
            return allEqual;
        }

        /// <summary>
        /// Rebuilds Data from RawLefts, RawRights, RawReference and RawAmbient, using the
        /// calibration of the scanner whose Serial equals ScannerSerial. The caller blocks until
        /// the work run through Global.SafeWait finishes. It returns true only once Data has been
        /// replaced; empty raw lists or no matching scanner return false and leave Data as it was.
        /// The new grid is smoothed as one run.
        /// </summary>
        public bool Recalculate()
        {
            bool ret = false;
            Task.Run( async ( ) =>
            {
                await Global.SafeWait( GetType( ).Name, async ( ) =>
                {
                    if ( RawLefts.Count > 0 && RawRights.Count > 0 )
                    {
                        int scannerID;
                        // A linear search by serial. If no scanner matches, the loop leaves
                        // scannerID equal to Count, which the next test treats as no match.
                        for ( scannerID = 0; scannerID < Global.Scanners.Count; scannerID++ )
                        {
                            if ( Global.Scanners[ scannerID ].Serial == ScannerSerial )
                                break;
                        }
                        if ( scannerID < Global.Scanners.Count )
                        {
                            float rawRef = RawReference;
                            // Every raw value is taken relative to RawReference and halved before
                            // scaling, and the ambient value goes through the same step.
                            float rawAmb = ( RawAmbient - rawRef ) / 2;
                            List<float> recLefts = new();
                            List<float> recRights = new();

                            // Ambient is offset by 10 × 20.48 = 204.8, multiplied by 10 and
                            // shifted by calibration os[1]. The result is then added to every left
                            // and right value.
                            rawAmb = ( rawAmb - ( 10 * 20.48f ) ) * 10f + Global.Scanners[ scannerID ].os[ 1 ];
                            for ( int i = 0; i < RawLefts.Count; i++ )
                            {
                                float left = ( RawLefts[ i ] - rawRef ) / 2;
                                float right = ( RawRights[ i ] - rawRef ) / 2;

                                // Left uses sf[0] and os[0], right uses sf[2] and os[2]. Each
                                // value is scaled by 1000 / sf and then offset by 1024 plus os.
                                left = left * 1000f / Global.Scanners[ scannerID ].sf[ 0 ];
                                left = left + 1024 + Global.Scanners[ scannerID ].os[ 0 ];
                                right = right * 1000f / Global.Scanners[ scannerID ].sf[ 2 ];
                                right = right + 1024 + Global.Scanners[ scannerID ].os[ 2 ];
                                // The final step adds ambient and 1024, divides by 40.96,
                                // subtracts 32 and scales by 5/9, which is the
                                // Fahrenheit-to-Celsius form.
                                left = ( ( left + rawAmb + 1024 ) / 40.96f - 32f ) * 5 / 9;
                                right = ( ( right + rawAmb + 1024 ) / 40.96f - 32f ) * 5 / 9;
                                recLefts.Add( left );
                                recRights.Add( right );
                            }
                            {

                                //Remove extra at start;
                                recLefts.RemoveAt( 0 );
                                recRights.RemoveAt( 0 );

                                //Remove extra at end;
                                recLefts.RemoveAt( recLefts.Count - 1 );
                                recRights.RemoveAt( recRights.Count - 1 );

                                recLefts.Reverse( );
                                recRights.Reverse( );

                                // The first and last readings were dropped and the order reversed
                                // above, as in the list constructor without a break. The smoothing
                                // below also matches that constructor.
                                Data = new float[ 2, recLefts.Count ];

                                for ( int i = 0; i < 3; i++ )
                                {
                                    Data[ 0, i ] = recLefts[ i ];
                                    Data[ 1, i ] = recRights[ i ];
                                }


                                for ( int i = 3; i < recLefts.Count - 3; i++ )
                                {
                                    Data[ 0, i ] = ( recLefts[ i - 3 ] + recLefts[ i - 2 ] + recLefts[ i - 1 ] + recLefts[ i ] + recLefts[ i + 1 ] + recLefts[ i + 2 ] + recLefts[ i + 3 ] ) / 7;
                                    Data[ 1, i ] = ( recRights[ i - 3 ] + recRights[ i - 2 ] + recRights[ i - 1 ] + recRights[ i ] + recRights[ i + 1 ] + recRights[ i + 2 ] + recRights[ i + 3 ] ) / 7;
                                }

                                for ( int i = recLefts.Count - 3; i < recLefts.Count; i++ )
                                {
                                    Data[ 0, i ] = recLefts[ i ];
                                    Data[ 1, i ] = recRights[ i ];
                                }
                            }
                            ret = true;
                        }
                    }
                }, "Recalculate" );
            }
            ).GetAwaiter( ).GetResult( );
            // ret is written inside the lambda and read only after GetResult has waited for the
            // work to finish.
            return ret;
        }

        /// <summary>
        /// DBNull becomes the empty string, so callers can compare the result with "".
        /// </summary>
        private static string GetStringIfNotNull (OleDbDataReader dr, int Ordinal)
        {
            if(!dr.IsDBNull (Ordinal))
                return dr.GetString(Ordinal);
            return "";
        }

        private static string GetStringIfNotNull(OleDbDataReader dr, string Column)
        {
            return GetStringIfNotNull(dr, dr.GetOrdinal(Column));
        }
        /// <summary>
        /// Parses a stored date text, returning DateTime.MinValue for empty input. Every '.' is
        /// removed, and a trailing A or P gets an M, so "2:30 p.m." becomes "2:30 pm" and "2:30 p"
        /// becomes "2:30 pM". Month-first US order is tried first; day-first Australian order is
        /// tried only if that fails. So 03/04 reads as month 3 while 25/04, invalid month-first,
        /// reads as day 25. Text that still fails is logged and gives MinValue.
        /// </summary>
        private static DateTime VelbevioStringToDateTime(string s)
        {
            DateTime ret = DateTime.MinValue;
            if ( s != "" )
            {
                while ( s.Contains( '.' ) )
                    s = s.Remove( s.IndexOf( '.' ), 1 );

                // This check runs after the dots are gone, so "p.m." already ends in M and only a
                // bare A or P is extended.
                if ( s.ToUpper( )[ ^1 ] == 'A' || s.ToUpper( )[ ^1 ] == 'P' )
                    s += 'M';

                if (!(DateTime.TryParse(s, CultureInfo.CreateSpecificCulture("en-US"), DateTimeStyles.None, out ret) || DateTime.TryParse(s, CultureInfo.CreateSpecificCulture("en-AU"), DateTimeStyles.None, out ret)))
                {
                    ret = DateTime.MinValue;
                    Global.UploadLog( "Bad DateTime: " + s );
                }
            }
            return ret;
        }

        /// <summary>
        /// Loads a scan row from an OleDb reader using the columns DateTime, Comment, Fossa, Pre,
        /// Pattern, Listing, Note and Data. Fossa is stored as a signed whole number, with 0
        /// meaning none (NaN). A positive v becomes -(v - 1) / 100 and a negative v becomes -v /
        /// 100, so 26 gives -0.25 and -25 gives 0.25. This row has no MCT, so MCT stays NaN.
        /// </summary>
        public ScanClass(OleDbDataReader dr)
        {
            Global.Safe( GetType( ).Name, async ( ) =>
            {
                ScanID = Guid.Empty;
                Data = new float[ 0, 0 ];

                ScanDateTime = VelbevioStringToDateTime(GetStringIfNotNull(dr, "DateTime"));

                Comment = GetStringIfNotNull(dr, "Comment");
                if(!dr.IsDBNull (dr.GetOrdinal ("Fossa")))
                {
                    Fossa = dr.GetInt16(dr.GetOrdinal("Fossa"));
                }
                else
                {
                    Fossa = 0;
                }

                if (Fossa != 0)
                {
                    if (Fossa > 0)
                    {
                        Fossa = -(Fossa - 1) / (float)(100);
                    }
                    else
                    {
                        Fossa = (-Fossa) / (float)(100);
                    }
                }
                else
                {
                    Fossa = float.NaN;
                }
                MCT = float.NaN;

                Pre = dr.GetBoolean(dr.GetOrdinal("Pre"));
                Pat = dr.GetBoolean(dr.GetOrdinal("Pattern"));
                Composite = false;
                Listing = GetStringIfNotNull(dr, "Listing");
                Note = GetStringIfNotNull(dr, "Note");

                string SampleDump = GetStringIfNotNull(dr, "Data");


                // The Data text holds one character per byte, with left and right bytes
                // interleaved; the last three characters are not sample bytes. A 203-character
                // text gives (203 - 3) / 2 = 100 columns taken from its first 200 characters.
                int length = ((SampleDump.Length - 3) / 2);
                if (length > 0)
                {
                    byte[] rawData = new byte[length * 2];
                    for (int i = 0; i < length * 2; i++)
                    {
                        // Characters above 255 are mapped back to byte values through this table.
                        // Any other such character is cast, which keeps only its low byte.
                        if (SampleDump[i] > 255)
                        {
                            rawData[i] = SampleDump[i] switch
                            {
                                '€' => 128,
                                '‚' => 130,
                                'ƒ' => 131,
                                '„' => 132,
                                '…' => 133,
                                '†' => 134,
                                '‡' => 135,
                                'ˆ' => 136,
                                '‰' => 137,
                                'Š' => 138,
                                '‹' => 139,
                                'Œ' => 140,
                                'Ž' => 142,
                                '‘' => 145,
                                '’' => 146,
                                '“' => 147,
                                '”' => 148,
                                '•' => 149,
                                '–' => 150,
                                '—' => 151,
                                '˜' => 152,
                                '™' => 153,
                                'š' => 154,
                                '›' => 155,
                                'œ' => 156,
                                'ž' => 158,
                                'Ÿ' => 159,
                                _ => (byte)SampleDump[i],
                            };
                        }
                        else
                            rawData[i] = (byte)SampleDump[i];
                    }

                    // A byte value of 1 on either side marks the break. SegmentalIndex becomes the
                    // column of the first such byte and end the column of the last. With marker
                    // bytes at positions 80 to 91, SegmentalIndex = 40 and end = 91 / 2 = 45.
                    SegmentalIndex = 0;

                    int end = 0;
                    for (int i = 0; i < length * 2; i++)
                        if (rawData[i] == 1)
                        {
                            if (SegmentalIndex == 0)
                                SegmentalIndex = i / 2;
                            end = i;
                        }
                    end /= 2;

                    // A SegmentalIndex below 6, including 0 for no marker, treats the whole text
                    // as one run, and any marker bytes are read as values. Each byte b becomes b /
                    // 32 + 30, so 160 gives 35.0. Middle columns average seven bytes of the same
                    // side, which sit two positions apart.
                    if (SegmentalIndex < 6)
                    {
                        if (length > 6)
                        {
                            Data = new float[2, length];

                            for (int q = 0; q < 2; q++)
                            {
                                for (int i = 0; i < 3; i++)
                                {
                                    Data[q, i] = (rawData[i * 2 + q] / 32f) + 30;
                                }
                                for (int i = 3; i < (length - 3); i++)
                                {
                                    Data[q, i] = (rawData[(i - 3) * 2 + q] + rawData[(i - 2) * 2 + q] + rawData[(i - 1) * 2 + q] + rawData[i * 2 + q] + rawData[(i + 1) * 2 + q] + rawData[(i + 2) * 2 + q] + rawData[(i + 3) * 2 + q]) / (7 * 32f) + 30;
                                }
                                for (int i = length - 3; i < length; i++)
                                {
                                    Data[q, i] = (rawData[i * 2 + q] / 32f) + 30;
                                }
                            }
                        }
                    }
                    else if (SegmentalIndex > 6 && ((length - end) > 6))
                    {
                        // The marker columns from SegmentalIndex to end, end - SegmentalIndex + 1
                        // of them, are dropped. With 100 columns, SegmentalIndex 40 and end 45,
                        // six go and 94 remain. Any combination outside both branches leaves Data
                        // empty.
                        length -= end - SegmentalIndex + 1;
                        Data = new float[2, length];

                        for (int q = 0; q < 2; q++)
                        {
                            for (int i = 0; i < 3; i++)
                            {
                                Data[q, i] = (rawData[i * 2 + q] / 32f) + 30;
                            }
                            for (int i = 3; i < (SegmentalIndex - 3); i++)
                            {
                                Data[q, i] = (rawData[(i - 3) * 2 + q] + rawData[(i - 2) * 2 + q] + rawData[(i - 1) * 2 + q] + rawData[i * 2 + q] + rawData[(i + 1) * 2 + q] + rawData[(i + 2) * 2 + q] + rawData[(i + 3) * 2 + q]) / (7 * 32f) + 30;
                            }
                            for (int i = SegmentalIndex - 3; i < SegmentalIndex; i++)
                            {
                                Data[q, i] = (rawData[i * 2 + q] / 32f) + 30;
                            }
                            for (int i = SegmentalIndex; i < SegmentalIndex + 3; i++)
                            {
                                // Columns from SegmentalIndex on read bytes shifted past the
                                // dropped markers. In the example, column 40 reads raw column 46,
                                // at byte index (40 + 6) × 2 + q.
                                int realIndex = i * 2 + q + (end - SegmentalIndex + 1) * 2;
                                Data[q, i] = (rawData[realIndex] / 32f) + 30;
                            }
                            for (int i = SegmentalIndex + 3; i < (length - 3); i++)
                            {
                                int realIndex = i * 2 + q + (end - SegmentalIndex + 1) * 2;
                                // Offsets of ±2, ±4 and ±6 bytes stay on the same side, giving the
                                // same seven-column window used before the break.
                                Data[q, i] = (rawData[realIndex - 6] + rawData[realIndex - 4] + rawData[realIndex - 2] + rawData[realIndex] + rawData[realIndex + 2] + rawData[realIndex + 4] + rawData[realIndex + 6]) / (7 * 32f) + 30;
                            }
                            for (int i = length - 3; i < length; i++)
                            {
                                int realIndex = i * 2 + q + (end - SegmentalIndex + 1) * 2;
                                Data[q, i] = (rawData[realIndex] / 32f) + 30;
                            }
                        }
                    }
                }
                return;
            } );
        }
        

        /// <summary>
        /// Loads a row from SQL Server: DateTime, ExamName into Comment, Fossa negated with 0
        /// meaning none, and up to 100 KiB of the ScanSample column. Pre, Pat, Listing and Note get
        /// fixed defaults. No break is detected, so SegmentalIndex stays 0.
        /// </summary>
        public ScanClass(SqlDataReader dr)
        {
            Global.Safe( GetType( ).Name, async ( ) =>
            {
                ScanID = Guid.Empty;
                Data = new float[ 0, 0 ];

                ScanDateTime = (DateTime)dr["DateTime"];
                Comment = (string)dr["ExamName"];
                // Unboxing with (float) needs the column to arrive as a single-precision value; a
                // double or decimal would throw InvalidCastException.
                Fossa = -(float)dr["Fossa"];
                if (Fossa == 0)
                {
                    Fossa = float.NaN;
                }
                MCT = float.NaN;
                
                Pre = false;
                Pat = false;
                Composite = false;
                Listing = "";
                Note = "";

                byte[] rawData = new byte[1024 * 100];
                int read = (int)dr.GetBytes(dr.GetOrdinal("ScanSample"), 0, rawData, 0, 1024 * 100);
                // At least 14 bytes must have been read. len starts at the last whole pair, read /
                // 2 - 1, and walks back over pairs whose two bytes are both 0. Data then gets len
                // columns, 0 to len - 1. With 200 bytes read and the last two pairs zero, len
                // stops at 97 and 97 columns are kept.
                if (read > 13)
                {
                    int len = read / 2 - 1;
                    while (rawData[len * 2] == 0 && rawData[len * 2 + 1] == 0)
                        len--;

                    // Uses the same byte scale and seven-point smoothing as the OleDb path. More
                    // than 6 columns are needed so the edge loops do not overlap.
                    if (len > 6)
                    {
                        Data = new float[2, len];
                        for (int q = 0; q < 2; q++)
                        {
                            for (int i = 0; i < 3; i++)
                            {
                                Data[q, i] = (rawData[i * 2 + q] / 32f) + 30;
                            }
                            for (int i = 3; i < (len - 3); i++)
                            {
                                Data[q, i] = (rawData[(i - 3) * 2 + q] + rawData[(i - 2) * 2 + q] + rawData[(i - 1) * 2 + q] + rawData[i * 2 + q] + rawData[(i + 1) * 2 + q] + rawData[(i + 2) * 2 + q] + rawData[(i + 3) * 2 + q]) / (7 * 32f) + 30;
                            }
                            for (int i = len - 3; i < len; i++)
                            {
                                Data[q, i] = (rawData[i * 2 + q] / 32f) + 30;
                            }
                        }
                    }
                }

                return;
            } );
        }
        //"TC10", "TC11", "TC20", "TC21", "TC4X", "TC4Y", "TC4Z"

        public ScanClass(CImportAdapter importAdapter)
        {
            // The reads below follow the adapter's fixed record layout in order: date,
            // 256-character comment, three skipped bytes, Fossa, Pre and Pat bytes, a 1280-byte
            // sample block, 16-character listing, 6-character note and the sample count.
            // Reordering or removing any read would misalign every field after it.
            Global.Safe( GetType( ).Name, async ( ) =>
            {
                Data = new float[ 0, 0 ];
                ScanID = Guid.Empty;

                ScanDateTime = importAdapter.GetDateTime( 21 );

                Comment = importAdapter.GetString( 256 );
                importAdapter.ReadByte( );
                importAdapter.ReadByte( );
                importAdapter.ReadByte( );

                // Applies the same Fossa rule as the OleDb row: 0 means none, a positive v gives
                // -(v - 1) / 100 and a negative v gives -v / 100.
                Fossa = importAdapter.GetInt( );
                if ( Fossa != 0 )
                {
                    if ( Fossa > 0 )
                    {
                        Fossa = -( Fossa - 1 ) / ( float )( 100 );
                    }
                    else
                    {
                        Fossa = -Fossa / ( float )( 100 );
                    }
                }
                else
                {
                    Fossa = float.NaN;
                }
                MCT = float.NaN;
                Pre = importAdapter.ReadByte( ) == 1;
                Pat = importAdapter.ReadByte( ) == 1;
                Composite = false;

                byte[ ] sampleBlock = new byte[ 1280 ];
                importAdapter.Read( sampleBlock, 0, 1280 );

                Listing = importAdapter.GetString( 16 );
                Note = importAdapter.GetString( 6 );

                // The count includes three extra, as in the OleDb text, so a count of 203 gives
                // 100 columns taken from the first 200 bytes of the sample block.
                int length = ( importAdapter.GetInt( ) - 3 ) / 2;

                if ( length >= 0 )
                {
                    byte[ ] rawData = new byte[ length * 2 ];
                    for ( int i = 0; i < length * 2; i++ )
                    {
                        rawData[ i ] = sampleBlock[ i ];
                    }
                    SegmentalIndex = 0;

                    int end = 0;
                    for ( int i = 0; i < length * 2; i++ )
                        if ( rawData[ i ] == 1 )
                        {
                            if ( SegmentalIndex == 0 )
                                SegmentalIndex = i / 2;
                            end = i;
                        }
                    end /= 2;

                    // Unlike the OleDb path, only SegmentalIndex 0 counts as a single run. A first
                    // marker in columns 1 to 6 fits neither branch and leaves Data empty.
                    if ( SegmentalIndex == 0 )
                    {
                        if ( length > 6 )
                        {
                            Data = new float[ 2, length ];

                            for ( int q = 0; q < 2; q++ )
                            {
                                for ( int i = 0; i < 3; i++ )
                                {
                                    Data[ q, i ] = ( rawData[ i * 2 + q ] / 32.0f ) + 30;
                                }
                                for ( int i = 3; i < ( length - 3 ); i++ )
                                {
                                    Data[ q, i ] = ( rawData[ ( i - 3 ) * 2 + q ] + rawData[ ( i - 2 ) * 2 + q ] + rawData[ ( i - 1 ) * 2 + q ] + rawData[ i * 2 + q ] + rawData[ ( i + 1 ) * 2 + q ] + rawData[ ( i + 2 ) * 2 + q ] + rawData[ ( i + 3 ) * 2 + q ] ) / ( 7 * 32.0f ) + 30;
                                }
                                for ( int i = length - 3; i < length; i++ )
                                {
                                    Data[ q, i ] = ( rawData[ i * 2 + q ] / 32.0f ) + 30;
                                }
                            }
                        }
                    }
                    else if ( SegmentalIndex > 6 && ( length - end ) > 6 )
                    {
                        // Marker columns are dropped and the later bytes shifted exactly as in the
                        // OleDb path.
                        length -= end - SegmentalIndex + 1;
                        Data = new float[ 2, length ];

                        for ( int q = 0; q < 2; q++ )
                        {
                            for ( int i = 0; i < 3; i++ )
                            {
                                Data[ q, i ] = ( rawData[ i * 2 + q ] / 32.0f ) + 30;
                            }
                            for ( int i = 3; i < ( SegmentalIndex - 3 ); i++ )
                            {
                                Data[ q, i ] = ( rawData[ ( i - 3 ) * 2 + q ] + rawData[ ( i - 2 ) * 2 + q ] + rawData[ ( i - 1 ) * 2 + q ] + rawData[ i * 2 + q ] + rawData[ ( i + 1 ) * 2 + q ] + rawData[ ( i + 2 ) * 2 + q ] + rawData[ ( i + 3 ) * 2 + q ] ) / ( 7 * 32.0f ) + 30;
                            }
                            for ( int i = SegmentalIndex - 3; i < SegmentalIndex; i++ )
                            {
                                Data[ q, i ] = ( rawData[ i * 2 + q ] / 32.0f ) + 30;
                            }
                            for ( int i = SegmentalIndex; i < SegmentalIndex + 3; i++ )
                            {
                                int realIndex = i * 2 + q + ( end - SegmentalIndex + 1 ) * 2;
                                Data[ q, i ] = ( rawData[ realIndex ] / 32.0f ) + 30;
                            }
                            for ( int i = SegmentalIndex + 3; i < ( length - 3 ); i++ )
                            {
                                int realIndex = i * 2 + q + ( end - SegmentalIndex + 1 ) * 2;
                                Data[ q, i ] = ( rawData[ realIndex - 6 ] + rawData[ realIndex - 4 ] + rawData[ realIndex - 2 ] + rawData[ realIndex ] + rawData[ realIndex + 2 ] + rawData[ realIndex + 4 ] + rawData[ realIndex + 6 ] ) / ( 7 * 32.0f ) + 30;
                            }
                            for ( int i = length - 3; i < length; i++ )
                            {
                                int realIndex = i * 2 + q + ( end - SegmentalIndex + 1 ) * 2;
                                Data[ q, i ] = ( rawData[ realIndex ] / 32.0f ) + 30;
                            }
                        }
                    }
                }
                return;
            } );
        }

        /// <summary>
        /// Reads length-prefixed text: two bytes giving the length, low byte first, then that many
        /// bytes, each taken as one char. The bytes 05 00 41 42 43 44 45 read as "ABCDE".
        /// ReadExactly throws EndOfStreamException if the stream ends early.
        /// </summary>
        private static string ReadString(Stream fs)
        {
            int byte1 = fs.ReadByte();
            int byte2 = fs.ReadByte();
            int length = byte1 + byte2 * 256;
            byte[] rawData = new byte[length];
            fs.ReadExactly(rawData, 0, length);
            StringBuilder sb = new StringBuilder(length);
            for (int i = 0; i < length; i++)
            {
                sb.Append((char)rawData[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads eight bytes in machine byte order and passes them to DateTime.FromBinary, which
        /// also restores the DateTimeKind stored with the ticks.
        /// </summary>
        private static DateTime ReadDateTime(Stream fs)
        {
            byte[] rawData = new byte[8];
            fs.ReadExactly(rawData, 0, rawData.Length);
            return DateTime.FromBinary(BitConverter.ToInt64(rawData, 0));
        }

        /// <summary>
        /// The fixed-size readers all use ReadExactly, which throws EndOfStreamException rather
        /// than returning a partial value.
        /// </summary>
        private static int ReadInt(Stream fs)
        {
            byte[] rawData = new byte[4];
            fs.ReadExactly(rawData, 0, rawData.Length);
            return BitConverter.ToInt32(rawData, 0);
        }

        private static float ReadFloat(Stream fs)
        {
            byte[] rawData = new byte[4];
            fs.ReadExactly(rawData, 0, rawData.Length);
            return BitConverter.ToSingle(rawData, 0);
        }

        private static ulong ReadUInt64(Stream fs)
        {
            byte[] rawData = new byte[8];
            fs.ReadExactly(rawData, 0, rawData.Length);
            return BitConverter.ToUInt64(rawData, 0);
        }

        private static Guid ReadGuid(Stream fs)
        {
            byte[] rawData = new byte[16];
            fs.ReadExactly(rawData, 0, rawData.Length);
            return new Guid(rawData);
        }

        private static uint ReadUInt32(Stream fs)
        {
            byte[] rawData = new byte[4];
            fs.ReadExactly(rawData, 0, rawData.Length);
            return BitConverter.ToUInt32(rawData, 0);
        }

        /// <summary>
        /// Stream.ReadByte gives -1 at end of stream, and this cast turns it into 255 instead of
        /// failing.
        /// </summary>
        private static byte ReadByte(Stream fs)
        {
            return ( byte )fs.ReadByte( );
        }

        /// <summary>
        /// Reads the binary record written for version tag Ver, in order: the date, then comment,
        /// listing and note. An extra 8-byte field follows only for "TC10". Then come the scanner
        /// serial, Fossa and MCT as floats, a flag byte, SegmentalIndex and a value count. The
        /// record ends with that many floats as alternating left and right values.
        /// </summary>
        public ScanClass(Stream fs, string Ver)
        {
            //eg "TC4X"
            Global.Safe( GetType( ).Name, async ( ) =>
            {
                Data = new float[ 0, 0 ];
                ScanID = Guid.Empty;

                ScanDateTime = ReadDateTime(fs);

                Comment = ReadString(fs);
                Listing = ReadString(fs);
                Note = ReadString(fs);

                if (Ver == "TC10")
                {
                    ScannedBy = Guid.Empty;
                    _ = ReadUInt64(fs);
                }

                ScannerSerial = ReadUInt32( fs );

                Fossa = ReadFloat(fs);
                MCT = ReadFloat(fs);
                byte Flags = ReadByte(fs);
                // The flag bits are 1 for Pre, 2 for Pat and 4 for Composite, so a flags byte of 5
                // gives Pre and Composite.
                Pre = (Flags & 1) > 0;
                Pat = (Flags & 2) > 0;
                Composite = (Flags & 4) > 0;

                SegmentalIndex = ReadInt(fs);
                // The stored count covers both sides, so 200 gives 100 columns; with an odd count
                // the last value is left unread.
                Data = new float[ 2, ReadInt( fs ) / 2 ];

                // Values alternate left and right per column, unlike the row-by-row byte layout
                // that Save and db_save produce.
                for ( int i = 0; i < ( Data.Length / 2 ); i++ )
                {
                    Data[ 0, i ] = ReadFloat( fs );
                    Data[ 1, i ] = ReadFloat( fs );
                }
                return;
            } );
        }
        /// <summary>
        /// Stores the scan for Global.Patient and returns the new scan ID, or Guid.Empty in demo
        /// mode or with no patient. Outside screening mode it updates the patient's color8Week2
        /// marks and posts to Global.API. An empty ID or an exception instead saves locally through
        /// db_save, turns Global.Screening on and shows an alert on the main thread. In screening
        /// mode it goes straight to db_save. The caller blocks until all of this finishes.
        /// </summary>
        public Guid Save()
        {
            Guid ret = Guid.Empty;
            if ( !Global.Demo )
            {
                if ( Global.Patient != null )
                {
                    // A time on an exact second (a multiple of 10,000,000 ticks) is moved on by
                    // one microsecond, so the stored time always has a sub-second part. This also
                    // changes ScanDateTime on this object.
                    if ( ScanDateTime.Ticks % 10000000 == 0 )
                        ScanDateTime = ScanDateTime.AddMicroseconds( 1 );
                    Task.Run( async ( ) =>
                    {
                        await Global.SafeWait( GetType( ).Name, async ( ) =>
                        {
                            if ( !Global.Screening )
                            {
                                try
                                {
                                    // sunday is the coming Sunday at midnight; on a Sunday itself
                                    // it is seven days ahead. week counts whole days from the scan
                                    // to it. A Wednesday scan at 10:00 is 3 days 14 hours before
                                    // that midnight, giving index 3. A scan after that midnight
                                    // gives a negative count and is not marked.
                                    DateTime sunday = DateTime.Today.AddDays( 7 - ( int )DateTime.Now.DayOfWeek );
                                    int week = ( sunday - ScanDateTime ).Days;
                                    if ( week >= 0 )
                                    {
                                        // The list is padded with 0s so the index exists; 0 means
                                        // no mark.
                                        while ( Global.Patient.color8Week2.Count < week + 1 )
                                            Global.Patient.color8Week2.Add( 0 );
                                        if ( !Pre )
                                        {
                                            // A Post scan writes 2 even over an earlier 1. Every
                                            // Pre scan in Patient.Scans dated today by the clock,
                                            // not by this scan's date, gets PreWhenPost.
                                            Global.Patient.color8Week2[ week ] = 2; //Post
                                            for ( int i = 0; i < Global.Patient.Scans.Count; i++ )
                                            {
                                                if ( Global.Patient.Scans[ i ].ScanDateTime.Date == DateTime.Now.Date && Global.Patient.Scans[ i ].Pre )
                                                    Global.Patient.Scans[ i ].PreWhenPost = true;
                                            }
                                        }
                                        else
                                        {
                                            // A Pre scan writes 1 only into an empty slot, so a
                                            // Post mark is never downgraded.
                                            if ( Global.Patient.color8Week2[ week ] == 0 )
                                                Global.Patient.color8Week2[ week ] = 1; //Pre
                                        }
                                    }

                                    // db_save later reads this value when it inserts the patient
                                    // row.
                                    Global.Patient.LastUpdate = DateTime.MinValue;

                                    // BlockCopy copies the grid in row-major order, all left
                                    // values then all right values, 4 bytes each. So 100 columns
                                    // give 800 bytes, which are sent as Base64.
                                    byte[ ] rawData = new byte[ Data.Length * 4 ];
                                    Buffer.BlockCopy( Data, 0, rawData, 0, Data.Length * 4 );

                                    // NaN Fossa and MCT are sent as null, and the record's ID slot
                                    // is Guid.Empty. The ID the API returns becomes this method's
                                    // result.
                                    ret = await Global.API.SaveScan( Global.Patient.PatID, new( Guid.Empty, Comment, ScanDateTime, float.IsNaN( Fossa ) ? null : Fossa, float.IsNaN( MCT ) ? null : MCT, Pre, Pat, Composite, Listing, Note, ScannedBy, Convert.ToBase64String( rawData ), SegmentalIndex, ScannerSerial, UserComment, false ) ).ConfigureAwait( false );

                                    // An empty ID from the API counts as failure and is handled
                                    // the same way as the exception below.
                                    if ( ret == Guid.Empty )
                                    {
                                        ret = db_save( );
                                        Global.ErrorLog( "Entering Screening Mode - Saving scan locally", true );
                                        Global.Screening = true;
                                        // The alert is posted to the main thread and shown only if
                                        // the app has a window. With no AlertPage the await
                                        // completes at once.
                                        MainThread.BeginInvokeOnMainThread( async ( ) =>
                                        {
                                            if ( Microsoft.Maui.Controls.Application.Current?.Windows.Count > 0 )
                                            await ( Global.AlertPage?.DisplayAlertAsync( "Error", "Online scan save failed - Saving scan locally. Entering scrrening mode to continue without Internet.", "OK" ) ?? Task.CompletedTask );
                                        } );
                                    }
                                }
                                catch ( Exception e )
                                {
                                    ret = db_save( );
                                    Global.ErrorLog( "Online scan save failed - Entering Screening Mode, saving scan locally: " + e.Message, true );
                                    Global.Screening = true;
                                    MainThread.BeginInvokeOnMainThread( async ( ) =>
                                    {
                                        if ( Microsoft.Maui.Controls.Application.Current?.Windows.Count > 0 )
                                        await ( Global.AlertPage?.DisplayAlertAsync( "Error", "Online scan save failed - Saving scan locally. Entering scrrening mode to continue without Internet.", "OK" ) ?? Task.CompletedTask );
                                    } );
                                }
                            }
                            else
                            {
                                ret = db_save( );
                            }
                        }, "Save" );
                    } ).GetAwaiter( ).GetResult( );
                    return ret;
                }
                return Guid.Empty;
            }
            return Guid.Empty;
        }
        /// <summary>
        /// Writes the scan to the local SQLite tables under one DBHelper scope, inserting
        /// Global.Patient first if its row is missing. Returns a newly made scan ID, or Guid.Empty
        /// when there is no patient. Both rows are flagged local = 1, and each insert is recorded
        /// through Global.LogLocalAccess.
        /// </summary>
        Guid db_save()
        {
            if ( Global.Patient == null )
                return Guid.Empty;

            using ( DBHelper.NewScope( ) )
            {
                //Make sure parient exists or insert them into local database
                DBHelper.SQLite.CommandText = "SELECT patID FROM patients WHERE patID=@patID";
                DBHelper.SQLite.ParametersClear( );
                DBHelper.SQLite.ParametersAddWithValue( "patID", Global.Patient.PatID.ToString( ) );
                // ExecuteScalar returns null when no row matches, so a non-null result means the
                // patient row exists.
                bool patExists = ( DBHelper.SQLite.ExecuteScalar( ) != null );
                if ( !patExists )
                {
                    DBHelper.SQLite.CommandText = @"INSERT INTO patients (patID, clinicID, lName, fName, userID, email, listing, frequency, diagnosis, symptoms, reevalFrequency, reevalDate, doctor, technician, local, cervicalScanStart, lastUpdate) VALUES (@patID, @clinicID, @lName, @fName, @userID, @email, @listing, @frequency, @diagnosis, @symptoms, @reevalFrequency, @reevalDate, @doctor, @technician, 1, @CSSP, @lastUpdate)";
                    DBHelper.SQLite.ParametersClear( );
                    DBHelper.SQLite.ParametersAddWithValue( "patID", Global.Patient.PatID.ToString( ) );
                    DBHelper.SQLite.ParametersAddWithValue( "clinicID", Global.Patient.ClinicID.ToString( ) );
                    DBHelper.SQLite.ParametersAddWithValue( "lName", Global.Patient.LName );
                    DBHelper.SQLite.ParametersAddWithValue( "fName", Global.Patient.FName );
                    DBHelper.SQLite.ParametersAddWithValue( "userID", Global.Patient.UserID );
                    DBHelper.SQLite.ParametersAddWithValue( "email", Global.Patient.Email );
                    DBHelper.SQLite.ParametersAddWithValue( "listing", Global.Patient.Listing );
                    DBHelper.SQLite.ParametersAddWithValue( "frequency", Global.Patient.Frequency );
                    DBHelper.SQLite.ParametersAddWithValue( "diagnosis", Global.Patient.Diagnosis );
                    DBHelper.SQLite.ParametersAddWithValue( "symptoms", Global.Patient.Symptoms );
                    DBHelper.SQLite.ParametersAddWithValue( "reevalFrequency", Global.Patient.ReevalFreq as object ?? DBNull.Value );
                    DBHelper.SQLite.ParametersAddWithValue( "reevalDate", Global.Patient.ReevalDate as object ?? DBNull.Value );
                    DBHelper.SQLite.ParametersAddWithValue( "doctor", Global.Patient.Doctor );
                    DBHelper.SQLite.ParametersAddWithValue( "technician", Global.Patient.Tech );
                    DBHelper.SQLite.ParametersAddWithValue( "CSSP", Global.Patient.CSSP );
                    DBHelper.SQLite.ParametersAddWithValue( "lastUpdate", Global.Patient.LastUpdate as object ?? DBNull.Value );
                    DBHelper.SQLite.ExecuteNonQuery( );
                }

                //insert scan into local database
                DBHelper.SQLite.CommandText = @"INSERT INTO scans (scanID, patID, comment, scanDateTime, fossa, pre, pat, composite, listing, note, scannedBy, data, segmental, scannerSerial, local, btt, userComment) VALUES (@scanID, @patID, @comment, @scanDateTime, @fossa, @Pre, @Pat, @Composite, @listing, @note, @scannedBy, @data, @SegmentalIndex, @ScannerSerial, 1, @btt, @userComment)";
                DBHelper.SQLite.ParametersClear( );
                // A fresh Guid is made on every call, so saving the same scan twice creates two
                // rows.
                Guid scanID = Guid.NewGuid( );
                DBHelper.SQLite.ParametersAddWithValue( "scanID", scanID.ToString( ) );
                DBHelper.SQLite.ParametersAddWithValue( "patID", Global.Patient.PatID.ToString( ) );
                DBHelper.SQLite.ParametersAddWithValue( "Pre", Pre );
                DBHelper.SQLite.ParametersAddWithValue( "Pat", Pat );
                DBHelper.SQLite.ParametersAddWithValue( "Composite", Composite );
                DBHelper.SQLite.ParametersAddWithValue( "SegmentalIndex", SegmentalIndex );
                DBHelper.SQLite.ParametersAddWithValue( "ScannerSerial", ScannerSerial );
                DBHelper.SQLite.ParametersAddWithValue( "comment", Comment );
                DBHelper.SQLite.ParametersAddWithValue( "userComment", UserComment );
                // Stored in UTC. ToUniversalTime treats a time of Unspecified kind as local.
                DBHelper.SQLite.ParametersAddWithValue( "scanDateTime", ScanDateTime.ToUniversalTime( ) );
                if ( !float.IsNaN( Fossa ) )
                    DBHelper.SQLite.ParametersAddWithValue( "fossa", Fossa );
                else
                    DBHelper.SQLite.ParametersAddWithValue( "fossa", DBNull.Value );

                // MCT goes into the btt column, and NaN becomes SQL NULL for both fossa and btt.
                if ( !float.IsNaN( MCT ) )
                    DBHelper.SQLite.ParametersAddWithValue( "btt", MCT );
                else
                    DBHelper.SQLite.ParametersAddWithValue( "btt", DBNull.Value );

                DBHelper.SQLite.ParametersAddWithValue( "listing", Listing );
                DBHelper.SQLite.ParametersAddWithValue( "note", Note );
                DBHelper.SQLite.ParametersAddWithValue( "scannedBy", ScannedBy.ToString( ) );
                // Uses the same row-major byte layout as the API payload, stored as a blob rather
                // than as Base64.
                byte[] rawData = new byte[ Data.Length * 4 ];
                Buffer.BlockCopy( Data, 0, rawData, 0, Data.Length * 4 );
                DBHelper.SQLite.ParametersAddWithValue( "data", rawData );
                DBHelper.SQLite.ExecuteNonQuery( );
                DBHelper.SQLite.ParametersClear( );

                if ( !patExists )
                    Global.LogLocalAccess( "Patients", Global.Patient.PatID, "CREATE" );

                Global.LogLocalAccess( "Scans", Global.Patient.PatID, "CREATE" );
                return scanID;
            }
        }

        /// <summary>
        /// Builds a one-line summary: date and short time, then CMP, PAT and Pre or Post, added
        /// only when Data has values and with Pre or Post left out for composites. Then come L:, C:
        /// and U: parts for non-empty texts, then Fossa and MCT. A Pat, non-Pre scan with Listing
        /// "x" and Fossa -0.25 gives date, time, " PAT Post L:x F:", Global.TempStr of 0.25, then
        /// "R".
        /// </summary>
        public string GetDetailString()
        {
            if (Normal)
                return "Normal example";

            string Ret = ScanDateTime.ToShortDateString() + " " + ScanDateTime.ToShortTimeString();
            if (Data.Length > 0)
            {
                if (Composite)
                    Ret += " CMP";

                if (Pat)
                    Ret += " PAT";

                if (!Composite)
                    if (Pre)
                        Ret += " Pre";
                    else
                        Ret += " Post";
            }

            if (Listing != "")
                Ret += " L:" + Listing;

            if (Comment != "")
                Ret += " C:" + Comment;
            if (UserComment != "")
                Ret += " U:" + UserComment;


            // The sign picks the side letter, R for negative and L for zero or positive, and only
            // the magnitude is formatted.
            if(!float.IsNaN(Fossa))
                if (Fossa < 0)
                    Ret += " F:" + Global.TempStr(-Fossa, true, "0.00") + "R";
                else
                    Ret += " F:" + Global.TempStr(Fossa, true, "0.00") + "L";

            if (!float.IsNaN(MCT))
                if (MCT < 0)
                    Ret += " M:" + Global.TempStr(-MCT, true, "0.00") + "R";
                else
                    Ret += " M:" + Global.TempStr(MCT, true, "0.00") + "L";
            return Ret;
        }

        /// <summary>
        /// Reports left, delta and right statistics in that order, through GetStats parts 0, 2 and
        /// 1. Delta values show the magnitude after R when negative, meaning the right reads
        /// higher, and after L otherwise. A Celsius mean difference of -0.4 therefore prints as
        /// R0.40. An empty grid gives "No Scan".
        /// </summary>
        public string GetStatString()
        {
            float min, max, mean;
            if( Data.Length > 0) 
            {
                GetStats( 0, out min, out max, out mean );
                string Ret = $"L{Global.Strings.SU_Min}:{min:0.00} L^:{max:0.00} L{Global.Strings.SU_Mean}:{mean:0.00} ";

                GetStats( 2, out min, out max, out mean );
                Ret += $"D{Global.Strings.SU_Min}:{(min < 0 ? "R" : "L")}{Math.Abs( min ):0.00} " +
                    $"D^:{(max < 0 ? "R" : "L")}{Math.Abs( max ):0.00} " +
                    $"D{Global.Strings.SU_Mean}:{(mean < 0 ? "R" : "L")}{Math.Abs( mean ):0.00} ";

                GetStats( 1, out min, out max, out mean );
                Ret += $"R{Global.Strings.SU_Min}:{min:0.00} R^:{max:0.00} R{Global.Strings.SU_Mean}:{mean:0.00} ";

                return Ret;
            }

            return "No Scan";
        }
        /// <summary>
        /// Computes the minimum, maximum and mean over all columns of one part: 0 for left, 1 for
        /// right and anything else for left minus right. Without Global.Settings.SI the results are
        /// scaled by 9/5, and 32 is added only for parts 0 and 1, since a difference needs no
        /// offset. So a 0.5 difference becomes 0.9 and a reading of 30 becomes 86. With no columns
        /// the float division gives NaN for the mean.
        /// </summary>
        private void GetStats( int part, out float min, out float max, out float mean )
        {
            min = 0;
            max = 0;
            mean = 0;
            try
            {
                // Starting at the opposite extremes lets the first column set both min and max.
                max = float.MinValue;
                min = float.MaxValue;
                mean = 0;
                if ( part < 2 )
                {
                    for ( int i = 0; i < ( Data.Length / 2 ); i++ )
                    {
                        max = Math.Max( max, Data[ part, i ] );
                        min = Math.Min( min, Data[ part, i ] );
                        mean += Data[ part, i ];
                    }
                }
                else
                { //Delta-T
                    for ( int i = 0; i < ( Data.Length / 2 ); i++ )
                    {
                        max = Math.Max( max, Data[ 0, i ] - Data[ 1, i ] );
                        min = Math.Min( min, Data[ 0, i ] - Data[ 1, i ] );
                        mean += Data[ 0, i ] - Data[ 1, i ];
                    }
                }
                // The divisor is the column count, Data.Length / 2.
                mean = ( mean / ( Data.Length / 2 ) );
                if ( !Global.Settings.SI )
                {
                    max = max * 9 / 5;
                    min = min * 9 / 5;
                    mean = mean * 9 / 5;
                    if ( part < 2 )
                    {
                        max = max + 32;
                        min = min + 32;
                        mean = mean + 32;
                    }
                }
            }
            catch ( Exception e )
            {
                Global.ErrorLog( $"Global - GetStats - {e}", true);
            }
        }
        /// <summary>
        /// Height is the font's line extent, Descent minus the negative Ascent. It is the same for
        /// every text in one font; only the width depends on the text.
        /// </summary>
        private static Microsoft.Maui.Graphics.SizeF MeasureText( string text, SKFont Font )
        {
            float textWidth = Font.MeasureText( text );

            // Get font metrics to calculate height
            SKFontMetrics fontMetrics = Font.Metrics;
            float textHeight = fontMetrics.Descent - fontMetrics.Ascent;

            // textWidth and textHeight now hold the dimensions of the text
            return new Microsoft.Maui.Graphics.SizeF( textWidth, textHeight );
        }
        /// <summary>
        /// Picks a fixed severity colour by value: red at 0.8 and up, orange at 0.5 and up, yellow
        /// at 0.3 and up, otherwise green, so 0.6 gives orange. a is an opacity from 0 to 1, scaled
        /// to a byte.
        /// </summary>
        public static SKColor DeltaBarColor( float t, float a )
        {
            return t switch
            {
                >= 0.8f => new SKColor( 255, 0, 0, ( byte )( a * 255 ) ),
                >= 0.5f => new SKColor( 255, 165, 0, ( byte )( a * 255 ) ),
                >= 0.3f => new SKColor( 255, 255, 0, ( byte )( a * 255 ) ),
                _ => new SKColor( 0, 255, 0, ( byte )( a * 255 ) ),
            };
        }
        /// <summary>
        /// Centres text between left and right, so with left 0, right 100 and a 40-wide text it
        /// starts at 30. Subtracting Ascent, which is negative, puts the top of the text at top
        /// rather than its baseline. It also sets paint.Color.
        /// </summary>
        private static void DrawStringCenter( SKCanvas canvas, string text, SKFont Font, SKColor color, float left, float right, float top, SKPaint paint )
        {
            Global.Safe( "Global", async ( ) =>
            {
                paint.Color = color;

                // Measure the width of the text
                float textWidth = Font.MeasureText(text );

                // Calculate the starting X position for the text to be centered
                float textX = left + (right - left - textWidth) / 2;

                // Draw the text
                canvas.DrawText( text, textX, top - Font.Metrics.Ascent, SKTextAlign.Left, Font, paint );
            } );
        }

        /// <summary>
        /// The clip narrows drawing until the matching canvas.Restore. DrawScan brackets its work
        /// with Save and Restore, which removes the clip afterwards.
        /// </summary>
        private static void SetClip( SKCanvas canvas, Microsoft.Maui.Graphics.RectF rect )
        {
            Global.SafeNoTrace( "Global", async ( ) =>
            {
                canvas.ClipRect( new SKRect( rect.X, rect.Y, rect.X + rect.Width, rect.Y + rect.Height ), SKClipOperation.Intersect, false );
            } );
        }

        /// <summary>
        /// The arc's ellipse fills the box x, y, width, height. Angles are in degrees, measured
        /// clockwise from the positive x axis as Skia does in its y-down space.
        /// </summary>
        private static void AddArc( SKPathBuilder path, float x, float y, float width, float height, float startAngle, float sweepAngle )
        {
            Global.Safe( "Global", async ( ) =>
            {
                var arcRect = new SKRect( x, y, x + width, y + height );
                path.AddArc( arcRect, startAngle, sweepAngle );
            } );
        }

        /// <summary>
        /// Fills DeltaDTAverage with each side's mean and DeltaDTData with each column's distance
        /// from it. A side reading 30, 31 and 32 has mean 31 and distances -1, 0 and 1. It runs
        /// only while DeltaDTData is empty, so the values are computed once per object.
        /// </summary>
        private void CalcDeltaDT()
        {
            Global.SafeNoTrace( GetType( ).Name, async ( ) =>
            {
                if ( DeltaDTData.Length == 0 )
                {
                    DeltaDTData = new float[ 2, Data.Length / 2 ];
                    DeltaDTAverage = new float[ 2 ];
                    //Calculate the yAxis Difference from the average
                    for ( int side = 0; side < 2; side++ )
                    {
                        for ( int i = 0; i < Data.Length / 2; i++ )
                        {
                            DeltaDTAverage[ side ] += Data[ side, i ];
                        }
                        DeltaDTAverage[ side ] /= Data.Length / 2;
                        for ( int i = 0; i < Data.Length / 2; i++ )
                        {
                            DeltaDTData[ side, i ] = Data[ side, i ] - DeltaDTAverage[ side ];
                        }
                    }
                }
            } );
        }

        /// <summary>
        /// Fills a bar shape made of a half-ellipse in the first h/2 of its width, a half-ellipse
        /// in the last h/2, and straight lines between them.
        /// </summary>
        private void DrawCurvedRectangle( SKCanvas canvas, SKColor fillColor, float x, float y, float w, float h, SKPaint fillPaint )
        {
            Global.Safe( GetType( ).Name, async ( ) =>
            {
                using ( var path = new SKPathBuilder( ) )
                {
                    AddArc( path, x, y, h / 2, h, 90, 180 );
                    path.LineTo( x + w - h / 4, y + h );
                    AddArc( path, x + w - h / 2, y, h / 2, h, -90, 180 );
                    path.LineTo( x + h / 4, y );
                    path.Close( );

                    fillPaint.Color = fillColor;
                    fillPaint.Style = SKPaintStyle.Fill;
                    canvas.DrawPath( path.Detach( ), fillPaint );
                }
            } );
        }


        /// <summary>
        /// A convenience form that owns a temporary antialiased fill paint for the call.
        /// </summary>
        private void DrawCurvedRectangle( SKCanvas canvas, SKColor fillColor, float x, float y, float w, float h )
        {
            Global.Safe( GetType( ).Name, async ( ) =>
            {
                using ( var fillPaint = new SKPaint( ) { Style = SKPaintStyle.Fill, IsAntialias = true } )
                {
                    DrawCurvedRectangle( canvas, fillColor, x, y, w, h, fillPaint );
                }
            } );
        }

        /// <summary>
        /// Fills a bar with a rounded left end and a square right end. The two stroke lines then
        /// draw a chevron whose point sits h/2 in from the right edge at mid-height, with arms
        /// reaching back to x + w - h at top and bottom. DrawScanBars uses this shape for left-side
        /// bars, whose flat end faces the spine.
        /// </summary>
        private void DrawRightFlatCurvedRectangle( SKCanvas canvas, SKColor fillColor, SKColor strokeColor, float strokeWidth, float x, float y, float w, float h, SKPaint fillPaint, SKPaint strokePaint )
        {
            Global.Safe( GetType( ).Name, async ( ) =>
            {
                using ( var path = new SKPathBuilder( ) )
                {
                    AddArc( path, x, y, h / 2, h, 90, 180 );
                    path.LineTo( x + w, y );
                    path.LineTo( x + w, y + h );
                    path.Close( );

                    // Set up the paint for the fill
                    fillPaint.Color = fillColor;
                    fillPaint.Style = SKPaintStyle.Fill;

                    // Draw the filled path
                    canvas.DrawPath( path.Detach( ), fillPaint );

                    // Set up the paint for the stroke
                    strokePaint.Color = strokeColor;
                    strokePaint.StrokeWidth = strokeWidth;
                    strokePaint.Style = SKPaintStyle.Stroke;

                    // Draw the stroke path manually for the arc
                    canvas.DrawLine( x + w - h / 2, y + h / 2, x + w - h, y, strokePaint );
                    canvas.DrawLine( x + w - h / 2, y + h / 2, x + w - h, y + h, strokePaint );
                }
            } );
        }

        /// <summary>
        /// Owns temporary fill and stroke paints for the call above.
        /// </summary>
        private void DrawRightFlatCurvedRectangle( SKCanvas canvas, SKColor fillColor, SKColor strokeColor, float strokeWidth, float x, float y, float w, float h )
        {
            Global.Safe( GetType( ).Name, async ( ) =>
            {
                using var fillPaint = new SKPaint( ) { Style = SKPaintStyle.Fill, IsAntialias = true };
                using var strokePaint = new SKPaint( ) { Style = SKPaintStyle.Stroke, IsAntialias = true };

                // Call the method with preconstructed paints
                DrawRightFlatCurvedRectangle( canvas, fillColor, strokeColor, strokeWidth, x, y, w, h, fillPaint, strokePaint );
            } );
        }

        /// <summary>
        /// The mirror of DrawRightFlatCurvedRectangle: a square left end, a rounded right end and a
        /// chevron pointing left, its point h/2 in from the left edge. DrawScanBars uses it for
        /// right-side bars that start at the spine gap.
        /// </summary>
        private void DrawLeftFlatCurvedRectangle( SKCanvas canvas, SKColor fillColor, SKColor strokeColor, float strokeWidth, float x, float y, float w, float h, SKPaint fillPaint, SKPaint strokePaint )
        {
            Global.Safe( GetType( ).Name, async ( ) =>
            {
                using ( var path = new SKPathBuilder( ) )
                {
                    AddArc( path, x + w - h / 2, y, h / 2, h, -90, 180 );
                    path.LineTo( x, y + h );
                    path.LineTo( x, y );
                    path.LineTo( x + h / 4, y );
                    path.LineTo( x + w - h / 4, y );
                    path.Close( );

                    // Set up the paint for the fill
                    fillPaint.Color = fillColor;
                    fillPaint.Style = SKPaintStyle.Fill;

                    // Draw the filled path
                    canvas.DrawPath( path.Detach( ), fillPaint );

                    // Set up the paint for the stroke
                    strokePaint.Color = strokeColor;
                    strokePaint.StrokeWidth = strokeWidth;
                    strokePaint.Style = SKPaintStyle.Stroke;

                    // Draw the stroke path manually for the arc
                    canvas.DrawLine( x + h / 2, y + h / 2, x + h, y, strokePaint );
                    canvas.DrawLine( x + h / 2, y + h / 2, x + h, y + h, strokePaint );
                }
            } );
        }

        private void DrawLeftFlatCurvedRectangle( SKCanvas canvas, SKColor fillColor, SKColor strokeColor, float strokeWidth, float x, float y, float w, float h )
        {
            Global.Safe( GetType( ).Name, async ( ) =>
            {
                using var fillPaint = new SKPaint( ) { Style = SKPaintStyle.Fill, IsAntialias = true };
                using var strokePaint = new SKPaint( ) { Style = SKPaintStyle.Stroke, IsAntialias = true };

                // Call the method with preconstructed paints
                DrawLeftFlatCurvedRectangle( canvas, fillColor, strokeColor, strokeWidth, x, y, w, h, fillPaint, strokePaint );
            } );
        }

        /// <summary>
        /// Uses the same thresholds as DeltaBarColor, 0.8, 0.5 and 0.3, but takes its colours from
        /// Global.Settings and replaces their alpha with a.
        /// </summary>
        public static SKColor DeltaBarColorSK( float t, byte a )
        {
            SKColor c;
            if ( t >= 0.8f )
                c = Global.Settings.ColorBarGraphDeltaSevere;
            else if (t >= 0.5f)
                c = Global.Settings.ColorBarGraphDeltaModerate;
            else if (t >= 0.3f)
                c = Global.Settings.ColorBarGraphDeltaMild;
            else
                c = Global.Settings.ColorBarGraphDeltaNormal;
            return new SKColor( c.Red, c.Green, c.Blue, a );
        }

        /// <summary>
        /// Draws one legend row at y and returns the title font's line height, which DrawScanBars
        /// reserves above the picture. For Delta the title is centred across x to x + w. The four
        /// severity words run rightward from x and the four numeric ranges leftward from x + w,
        /// each on a swatch of its colour. Otherwise only the title "DT" is drawn. Font sizes are
        /// fixed screen sizes or come from Printing.SKFontSizeat300DPI.
        /// </summary>
        public static float DrawBarGraphLegend( SKCanvas canvas, float x, float y, float w, float fsTitle, float fsLegend, bool Delta, bool Screen)
        {
            using var fillPaint = new SKPaint( ) { Style = SKPaintStyle.Fill, IsAntialias = true };
            using var paint = new SKPaint( ) { Style = SKPaintStyle.Fill, IsAntialias = true };
            float scale = 1f;
            using var fontBold = new SKFont( SKTypeface.FromFamilyName( "Sans Serif", SKFontStyle.Bold ), Screen ? 32f * scale : Printing.SKFontSizeat300DPI(24), 1, 0 );
            using var fontRegular = new SKFont( SKTypeface.FromFamilyName( "Sans Serif", SKFontStyle.Bold ), Screen ? 24f * scale : Printing.SKFontSizeat300DPI(14), 1, 0 );
            string ZeroPoint3 = "0-0.3";
            string PointThreePoint5 = "0.3-0.5";
            string PointFivePointEight = "0.5-0.8";
            string PointEightPlus = "0.8+";

            // The Fahrenheit labels are the Celsius limits times 9/5: 0.3 becomes 0.54, 0.5
            // becomes 0.9 and 0.8 becomes 1.44. No 32 is added because these are differences.
            if (!Global.Settings.SI)
            {
                ZeroPoint3 = "0-0.54";
                PointThreePoint5 = "0.54-0.9";
                PointFivePointEight = "0.9-1.44";
                PointEightPlus = "1.44+";
            }

            if ( Delta )
            {
                DrawStringCenter( canvas, "DELTA-T", fontBold, new SKColor( 0, 0, 255 ), x, x + w, y, paint );

                float thisx = x;
                float thisw = MeasureText( "T", fontBold ).Height;
                float legendfontSize = MeasureText( "T", fontRegular ).Height;
                // y moves down by half the height difference between the two fonts, so the smaller
                // legend text sits centred on the title's line.
                y += (thisw - legendfontSize) / 2;
                thisw = MeasureText( Global.Settings.WordBarGraphNormal, fontRegular ).Width;
                fillPaint.Color = Global.Settings.ColorBarGraphDeltaNormal;
                canvas.DrawRect( thisx, y, thisw, legendfontSize, fillPaint );
                paint.Color = SKColors.Black;
                canvas.DrawText( Global.Settings.WordBarGraphNormal, thisx, y - fontRegular.Metrics.Ascent, SKTextAlign.Left, fontRegular, paint );
                thisx += thisw;

                thisw = MeasureText( Global.Settings.WordBarGraphMild, fontRegular ).Width;
                fillPaint.Color = Global.Settings.ColorBarGraphDeltaMild;
                canvas.DrawRect( thisx, y, thisw, legendfontSize, fillPaint );
                canvas.DrawText( Global.Settings.WordBarGraphMild, thisx, y - fontRegular.Metrics.Ascent, SKTextAlign.Left, fontRegular, paint );
                thisx += thisw;

                thisw = MeasureText( Global.Settings.WordBarGraphModerate, fontRegular ).Width;
                fillPaint.Color = Global.Settings.ColorBarGraphDeltaModerate;
                canvas.DrawRect( thisx, y, thisw, legendfontSize, fillPaint );
                canvas.DrawText( Global.Settings.WordBarGraphModerate, thisx, y - fontRegular.Metrics.Ascent, SKTextAlign.Left, fontRegular, paint );
                thisx += thisw;

                thisw = MeasureText( Global.Settings.WordBarGraphSevere, fontRegular ).Width;
                fillPaint.Color = Global.Settings.ColorBarGraphDeltaSevere;
                canvas.DrawRect( thisx, y, thisw, legendfontSize, fillPaint );
                canvas.DrawText( Global.Settings.WordBarGraphSevere, thisx, y - fontRegular.Metrics.Ascent, SKTextAlign.Left, fontRegular, paint );

                // Ranges are laid out right to left. The 0.8+ swatch ends at x + w, and each
                // earlier range is placed just left of the one after it, with thisx reduced by
                // each new width.
                thisx = ( x + w ) - ( thisw = MeasureText( PointEightPlus, fontRegular ).Width );
                fillPaint.Color = Global.Settings.ColorBarGraphDeltaSevere;
                canvas.DrawRect( thisx, y, thisw, legendfontSize, fillPaint );
                canvas.DrawText( PointEightPlus, thisx, y - fontRegular.Metrics.Ascent, SKTextAlign.Left, fontRegular, paint );

                thisx -= thisw = MeasureText( PointFivePointEight, fontRegular ).Width;
                fillPaint.Color = Global.Settings.ColorBarGraphDeltaModerate;
                canvas.DrawRect( thisx, y, thisw, legendfontSize, fillPaint );
                canvas.DrawText( PointFivePointEight, thisx, y - fontRegular.Metrics.Ascent, SKTextAlign.Left, fontRegular, paint );

                thisx -= thisw = MeasureText( PointThreePoint5, fontRegular ).Width;
                fillPaint.Color = Global.Settings.ColorBarGraphDeltaMild;
                canvas.DrawRect( thisx, y, thisw, legendfontSize, fillPaint );
                canvas.DrawText( PointThreePoint5, thisx, y - fontRegular.Metrics.Ascent, SKTextAlign.Left, fontRegular, paint );

                thisx -= thisw = MeasureText( ZeroPoint3, fontRegular ).Width;
                fillPaint.Color = Global.Settings.ColorBarGraphDeltaNormal;
                canvas.DrawRect( thisx, y, thisw, legendfontSize, fillPaint );
                canvas.DrawText( ZeroPoint3, thisx, y - fontRegular.Metrics.Ascent, SKTextAlign.Left, fontRegular, paint );
            }
            else
            {
                DrawStringCenter( canvas, "DT", fontBold, new SKColor( 0, 0, 255 ), x, x + w, y, paint );
            }

            // The title font's line height is returned in both modes, and DrawScanBars moves the
            // picture down by it.
            return MeasureText( "T", fontBold ).Height;
        }

        /// <summary>
        /// Draws Global.Images.Chart as large as fits in the box while keeping its aspect ratio,
        /// centred on the axis with spare room. A 2:1 image in a 400 × 400 box becomes 400 × 200,
        /// with 100 above and below. Nothing is drawn when there is no image.
        /// </summary>
        public void DrawChart(SKCanvas canvas, float x, float y, float w, float h)
        {
            Global.Safe( GetType( ).Name, async ( ) =>
            {
                if ( Global.Images.Chart == null )
                    return;
                float aspectRatio = ( float )Global.Images.Chart.Width / Global.Images.Chart.Height;
                float drawWidth = w, drawHeight = h;
                if ( w / h > aspectRatio )
                {
                    drawWidth = aspectRatio * drawHeight;
                }
                else
                {
                    drawHeight = drawWidth / aspectRatio;
                }

                var destRect = new SKRect( x + ( w - drawWidth ) / 2, y + ( h - drawHeight ) / 2, x + ( w - drawWidth ) / 2 + drawWidth, y + ( h - drawHeight ) / 2 + drawHeight );
                canvas.DrawImage( Global.Images.Chart, destRect, SKSamplingOptions.Default, null );
            } );
        }

        /// <summary>
        /// The full form with the picture area discarded; the parameters otherwise match the
        /// overload that returns barGraphRect.
        /// </summary>
        public float DrawScan( ViewType st, SKCanvas canvas, SKColor strokeColor,
                        int len, float x, float y, float w, float h, bool lines,
                        bool deltaDT, bool history, float totalX, float totalW, bool clip, bool drawBargraphLegend,
                        float alpha = 1.0f, bool Screen = true )
        {
            Microsoft.Maui.Graphics.RectF barGraphRect;
            return DrawScan( st, canvas, strokeColor, len, x, y, w, h, lines, deltaDT, history, totalX, totalW, clip, drawBargraphLegend, alpha, out barGraphRect, Screen );
        }

        /// <summary>
        /// Short form for history cells and printed line graphs: no offsets, clipped to the
        /// rectangle, no legend. lineGaph marks a printed graph, drawn with the print widths.
        /// </summary>
        public float DrawScan( ViewType st, SKCanvas canvas, SKColor strokeColor, int len, float x, float y, float w, float h,
                        bool lines, bool deltaDT, bool history = false, bool lineGaph = false )
        {
            return DrawScan( st, canvas, strokeColor, len, x, y, w, h, lines, deltaDT, history, 0f, 0f, true, false, 1.0f, out _, !lineGaph );
        }

        /// <summary>
        /// Draws the scan inside x, y, w, h. Line views (Left, Right, DT, Delta) run down the spine
        /// from column 0 at the top, with len half-counts filling the height (0 means this scan's own
        /// Length); there totalX and totalW are the scan's horizontal and vertical offsets in pixels.
        /// Bar views (BarDelta, BarDT) draw the bars over the spine picture, with the legend across
        /// totalX to totalX + totalW when drawBargraphLegend is set (never in a history cell).
        /// Returns the legend height, which is 0 when no legend is drawn; barGraphRect is the picture
        /// area of a bar view and the given rectangle otherwise.
        /// </summary>
        public float DrawScan( ViewType st, SKCanvas canvas, SKColor strokeColor,
                        int len, float x, float y, float w, float h, bool lines,
                        bool deltaDT, bool history, float totalX, float totalW, bool clip, bool drawBargraphLegend,
                        float alpha, out Microsoft.Maui.Graphics.RectF barGraphRect, bool Screen )
        {
            // The lambda captures ret and rect, and they are read after Global.Safe returns. For
            // an empty grid both keep these starting values: 0 and the given rectangle.
            float ret = 0;
            Microsoft.Maui.Graphics.RectF rect = new Microsoft.Maui.Graphics.RectF( x, y, w, h );
            Global.Safe( GetType( ).Name, async ( ) =>
            {
                if ( Data.Length == 0 )
                    return;
                // Save and the matching Restore scope the clip and any other canvas state changed
                // below.
                canvas.Save( );
                if ( st == ViewType.BarDelta || st == ViewType.BarDT )
                    ret = DrawScanBars( st, canvas, strokeColor, x, y, w, h, history, totalX, totalW, clip, drawBargraphLegend, alpha, Screen, out rect );
                else
                {
                    if ( clip )
                        SetClip( canvas, rect );
                    DrawScanLines( st, canvas, strokeColor, len, x, y, w, h, lines, deltaDT, totalX, totalW, clip, alpha, Screen );
                }
                canvas.Restore( );
            } );
            barGraphRect = rect;
            return ret;
        }

        /// <summary>
        /// Scales the colour's existing alpha rather than replacing it, so alpha 0.5 on an opaque
        /// colour gives 127.
        /// </summary>
        private static SKColor WithAlpha( SKColor c, float alpha )
        {
            return new SKColor( c.Red, c.Green, c.Blue, ( byte )( c.Alpha * alpha ) );
        }

        /// <summary>
        /// Left, Right and DT map DTMin..DTMax across w; DT draws both sides, the right one dashed.
        /// Delta maps right minus left over -2..2, so a hotter left side leans left. Off-scale parts
        /// take the off-scale colour, pinned to the edge when clipping. With deltaDT each side is
        /// coloured by its distance from its own mean, using the DeltaDT levels and colours.
        /// </summary>
        private void DrawScanLines( ViewType st, SKCanvas canvas, SKColor strokeColor, int len, float x, float y, float w, float h,
                        bool lines, bool deltaDT, float offsetX, float offsetY, bool clip, float alpha, bool Screen )
        {
            // len is in the same half-count unit as Length, which is twice the column count.
            int cols = Data.Length / 2;
            if ( len == 0 )
                len = Length;
            // Column i sits i * 2 / (len - 2) of the height down, the scale ViewScans.CountToPixel
            // uses, so the longest scan fills the rectangle.
            float step = len > 2 ? 2f * h / ( len - 2 ) : h;
            // With 100 columns and len 0, len becomes Length, 200, so step is 2h / 198 and column
            // 99 lands at y + h. range is the span in degrees mapped across w.
            float range = Global.Settings.DTMax - Global.Settings.DTMin;
            // Left and Delta loop over side 0 only, since Delta reads both rows itself; Right uses
            // side 1 and DT uses both.
            int[] sides = st == ViewType.Right ? new[] { 1 } : st == ViewType.DT ? new[] { 0, 1 } : new[] { 0 };
            // A Delta view already shows a difference, so the per-side DeltaDT colouring is not
            // applied to it.
            bool dtColors = deltaDT && st != ViewType.Delta;
            using var paint = new SKPaint( ) { Style = SKPaintStyle.Stroke, IsAntialias = true, StrokeWidth = Screen ? 1 : 3 };

            if ( dtColors )
                CalcDeltaDT( );
            if ( lines )
            {
                if ( st == ViewType.Delta )
                {
                    // Guides every 0.5 over the ±2 scale; the centre one has its own colour.
                    for ( int i = -3; i <= 3; i++ )
                    {
                        paint.Color = i == 0 ? Global.Settings.ColorCenterLine : Global.Settings.ColorOtherLines;
                        // Four units span w, so each 0.5 step is w / 8. The loop stops at ±3,
                        // short of the edges at ±4.
                        canvas.DrawLine( x + w / 2 + i * w / 8, y, x + w / 2 + i * w / 8, y + h, paint );
                    }
                }
                else
                {
                    // One guide per whole degree inside the scale.
                    paint.Color = Global.Settings.ColorOtherDTLines;
                    // Guides start at the first whole degree above DTMin. With DTMin 24.5 and
                    // DTMax 34 they fall at 25 through 33.
                    for ( float t = ( float )Math.Floor( Global.Settings.DTMin ) + 1; t < Global.Settings.DTMax; t++ )
                        canvas.DrawLine( x + ( t - Global.Settings.DTMin ) / range * w, y, x + ( t - Global.Settings.DTMin ) / range * w, y + h, paint );
                }
            }
            if ( dtColors && Global.Settings.DeltaDTLines && DeltaDTAverage.Length == 2 )
            {
                // The band edges of the DeltaDT colours, around each shown side's mean.
                foreach ( int side in sides )
                    for ( int k = 1; k < 5; k++ )
                    {
                        // k runs over levels 1 to 4. The hot edge is the mean plus LevelDeltaDT[1,
                        // k], drawn in a row 1 colour. The cold edge is the mean minus
                        // LevelDeltaDT[0, k], drawn in a row 0 colour. Both are placed on the line
                        // graph's scale.
                        paint.Color = Global.Settings.ColorDeltaDT[ 1, k ];
                        float hot = x + offsetX + ( DeltaDTAverage[ side ] + Global.Settings.LevelDeltaDT[ 1, k ] - Global.Settings.DTMin ) / range * w;
                        canvas.DrawLine( hot, y, hot, y + h, paint );
                        paint.Color = Global.Settings.ColorDeltaDT[ 0, k ];
                        float cold = x + offsetX + ( DeltaDTAverage[ side ] - Global.Settings.LevelDeltaDT[ 0, k ] - Global.Settings.DTMin ) / range * w;
                        canvas.DrawLine( cold, y, cold, y + h, paint );
                    }
            }

            // The second segment of a segmental scan is drawn after a gap as long as itself, as in
            // Length.
            float Y( int i ) => y + offsetY + ( SegmentalIndex > 0 && i >= SegmentalIndex ? i + cols - SegmentalIndex : i ) * step;
            // Delta maps right minus left from -2 to 2 onto 0 to 1, so a difference of 1 gives (1
            // + 2) / 4 = 0.75, right of centre. The other views map DTMin to DTMax, so on a 25 to
            // 35 scale a reading of 30 gives 0.5.
            float Fraction( int side, int i ) => st == ViewType.Delta ? ( Data[ 1, i ] - Data[ 0, i ] + 2f ) / 4f : ( Data[ side, i ] - Global.Settings.DTMin ) / range;
            // Clamping only when clip is set pins off-scale points to the edge; without it they
            // are drawn past the rectangle.
            float X( int side, int i ) => x + offsetX + ( clip ? Math.Clamp( Fraction( side, i ), 0f, 1f ) : Fraction( side, i ) ) * w;
            bool Off( int side, int i ) => Fraction( side, i ) < 0f || Fraction( side, i ) > 1f;
            SKColor SegmentColor( int side, int i )
            {
                // A segment touching an off-scale point takes the off-scale colour, in its print
                // or screen variant, before any other colouring applies.
                if ( Off( side, i ) || Off( side, i + 1 ) )
                    return WithAlpha( Screen ? Global.Settings.ColorOffScale : Global.Settings.ColorOffScalePrint, alpha );
                // Falls back to strokeColor when DeltaDT colouring is off or the cache does not
                // match the grid's size.
                if ( !dtColors || DeltaDTData.Length != Data.Length )
                    return WithAlpha( strokeColor, alpha );
                // The highest level reached picks the colour: hot above the mean, cold below it.
                float d = DeltaDTData[ side, i ];
                int row = d >= 0 ? 1 : 0;
                int k = 4;
                // The colour level k is worked out here. For a positive d with LevelDeltaDT[1, 2]
                // ≤ d < LevelDeltaDT[1, 3], k drops from 4 to 2, and the segment gets
                // ColorDeltaDT[1, 2].
                while ( k > 0 && Math.Abs( d ) < Global.Settings.LevelDeltaDT[ row, k ] )
                    k--;
                return WithAlpha( Global.Settings.ColorDeltaDT[ row, k ], alpha );
            }

            // Line width and dash lengths follow the screen or print setting, with dashes 3 widths
            // on and 2 off.
            paint.StrokeWidth = Screen ? Global.Settings.LineGraphWidth : Global.Settings.LineGraphWidthPrint;
            using var dash = SKPathEffect.CreateDash( new[] { paint.StrokeWidth * 3, paint.StrokeWidth * 2 }, 0 );
            using var path = new SKPathBuilder( );
            foreach ( int side in sides )
            {
                // Only the right side of a DT view is dashed. The effect is cleared after the
                // loop.
                paint.PathEffect = st == ViewType.DT && side == 1 ? dash : null;
                bool open = false;
                SKColor runColor = strokeColor;
                // Runs of one colour are drawn as one path, so a dash pattern carries on along them.
                void Flush( )
                {
                    // Draws the pending run and then resets it. Detach hands over the built path
                    // and leaves the builder empty for the next run.
                    if ( !open )
                        return;
                    paint.Color = runColor;
                    using SKPath run = path.Detach( );
                    canvas.DrawPath( run, paint );
                    open = false;
                }
                for ( int i = 0; i < cols - 1; i++ )
                {
                    // The segment joining the last column of the first run to the first column of
                    // the second is skipped, so the two runs are never joined across the gap.
                    if ( SegmentalIndex > 0 && i + 1 == SegmentalIndex )
                    {
                        Flush( );
                        continue;
                    }
                    SKColor c = SegmentColor( side, i );
                    // A colour change ends the current run. The new run starts at the shared
                    // column, so consecutive runs still meet.
                    if ( open && c != runColor )
                        Flush( );
                    if ( !open )
                    {
                        path.MoveTo( X( side, i ), Y( i ) );
                        runColor = c;
                        open = true;
                    }
                    path.LineTo( X( side, i + 1 ), Y( i + 1 ) );
                }
                // Draws whatever run is still open for this side.
                Flush( );
            }
            paint.PathEffect = null;
        }

        /// <summary>
        /// Left-hotter (row 0) and DT left bars grow left from the spine, right ones grow right.
        /// Delta bars are full at 2 degrees and coloured by severity; DT bars span DTMin..DTMax.
        /// Bars where nothing was scanned are skipped, and delta bars showing 0.00 unless
        /// Show00Bars. Without a spine picture a plain column of vertebrae is drawn instead.
        /// </summary>
        private float DrawScanBars( ViewType st, SKCanvas canvas, SKColor strokeColor, float x, float y, float w, float h,
                        bool history, float totalX, float totalW, bool clip, bool drawBargraphLegend, float alpha, bool Screen,
                        out Microsoft.Maui.Graphics.RectF barGraphRect )
        {
            // The legend is drawn at y before clipping, across totalX to totalX + totalW, and its
            // height pushes the picture down.
            float legend = 0;
            if ( drawBargraphLegend && !history )
                legend = DrawBarGraphLegend( canvas, totalX, y, totalW, 24f, 16f, st == ViewType.BarDelta, Screen );
            if ( clip )
                SetClip( canvas, new Microsoft.Maui.Graphics.RectF( x, y, w, h ) );
            CalcBars( );
            int bars = BarsDelta.GetLength( 1 );
            // A cervical scan (7 bars) shows only the top CervicalZoomFactor of the picture.
            float zoom = bars == 7 ? Global.Settings.CervicalZoomFactor : 1f;
            // The picture fills the width unless the height left under the legend is smaller. With
            // w 1000, h 1200, no legend and zoom 1, imgH = 1000 / 0.98332 ≈ 1017 and imgW = 1000.
            // Only zoom of the source height is shown, so the width is imgH × aspectImage / zoom.
            float imgH = Math.Max( 0f, Math.Min( h - legend, w * zoom / aspectImage ) );
            float imgW = imgH * aspectImage / zoom;
            SKRect img = SKRect.Create( x + ( w - imgW ) / 2, y + legend, imgW, imgH );
            barGraphRect = new Microsoft.Maui.Graphics.RectF( img.Left, img.Top, img.Width, img.Height );
            SKImage spine = Global.Settings.AltSpine ?? Global.Images.Spine;
            // The source rectangle keeps the top zoom fraction of the spine picture and stretches
            // it into img.
            if ( spine != null )
                canvas.DrawImage( spine, new SKRect( 0, 0, spine.Width, spine.Height * zoom ), img, SKSamplingOptions.Default );

            float range = Global.Settings.DTMax - Global.Settings.DTMin;
            float gap = BarGraphCenter * imgW;
            float strokeWidth = Screen ? 1 : 3;
            SKColor text = WithAlpha( strokeColor, alpha );
            using var paint = new SKPaint( ) { Style = SKPaintStyle.Fill, IsAntialias = true };
            for ( int k = 0; k < bars; k++ )
            {
                // C1-C7, T1-T12, then L1-L5 and S1, as fractions of the full picture height.
                float top = img.Top + ( k < 7 ? BarGraphCO + k * BarGraphCS : k < 19 ? BarGraphTO + ( k - 7 ) * BarGraphTS : BarGraphLO + ( k - 19 ) * BarGraphLS ) * imgH / zoom;
                // Positions are fractions of the full picture height, so dividing by zoom scales
                // them up when only the top part is shown. With zoom 1 and imgH 1000, bar 7 starts
                // BarGraphTO × 1000 ≈ 186 below the top.
                float bh = ( k < 7 ? BarGraphCH : k < 19 ? BarGraphTH : BarGraphLH ) * imgH / zoom;
                // The label font size equals the bar height.
                using var font = new SKFont( SKTypeface.FromFamilyName( "Sans Serif" ), bh, 1, 0 );
                if ( spine == null )
                {
                    // Labels run C1 to C7 for k 0 to 6, T1 to T12 for 7 to 18, L1 to L5 for 19 to
                    // 23 and S1 for 24.
                    DrawCurvedRectangle( canvas, WithAlpha( SKColors.Gray, alpha ), img.MidX - gap, top, gap * 2, bh );
                    if ( !history )
                        DrawStringCenter( canvas, k < 7 ? $"C{k + 1}" : k < 19 ? $"T{k - 6}" : k < 24 ? $"L{k - 18}" : "S1", font, text,
                            img.MidX - gap, img.MidX + gap, top + ( bh - MeasureText( "T", font ).Height ) / 2, paint );
                }
                // CalcBars leaves both DT peaks at 0 for a bar that no column mapped to, such as
                // the thoracic bars of a segmental scan.
                if ( BarsDT[ 0, k ] == 0 && BarsDT[ 1, k ] == 0 )
                    continue;
                for ( int side = 0; side < 2; side++ )
                {
                    float v = st == ViewType.BarDelta ? BarsDelta[ side, k ] : BarsDT[ side, k ];
                    // Below 0.005 the two-decimal label would read 0.00, so such delta bars are
                    // hidden unless Show00Bars is set.
                    if ( st == ViewType.BarDelta && v < 0.005f && !Global.Settings.Show00Bars )
                        continue;
                    // Delta bars reach full width at 2 and DT bars at DTMax, so a 0.5 delta gives
                    // 0.25 of the width range.
                    float fraction = Math.Clamp( st == ViewType.BarDelta ? v / 2f : ( v - Global.Settings.DTMin ) / range, 0f, 1f );
                    // Width starts at BarGraphMinWidth, so even a zero bar is visible. With imgW
                    // 1000, a 0.25 fraction gives (0.02737 + 0.25 × 0.36627) × 1000 ≈ 119.
                    float bw = ( BarGraphMinWidth + fraction * ( BarGraphWidth - BarGraphMinWidth ) ) * imgW;
                    SKColor fill = st == ViewType.BarDelta ? DeltaBarColorSK( v, ( byte )( 255 * alpha ) ) : WithAlpha( Global.Settings.ColorBarGraphDT, alpha );
                    if ( side == 0 )
                        DrawRightFlatCurvedRectangle( canvas, fill, text, strokeWidth, img.MidX - gap - bw, top, bw, bh );
                    else
                        DrawLeftFlatCurvedRectangle( canvas, fill, text, strokeWidth, img.MidX + gap, top, bw, bh );
                    if ( history )
                        continue;
                    // Delta labels and DT labels pass different flags to Global.TempStr and use
                    // two and one decimals respectively.
                    string s = st == ViewType.BarDelta ? Global.TempStr( v, true, "0.00" ) : Global.TempStr( v, false, "0.0" );
                    paint.Color = text;
                    // Labels sit two stroke widths past the bar's outer end, right-aligned on the
                    // left side and left-aligned on the right.
                    float baseline = top + ( bh - MeasureText( s, font ).Height ) / 2 - font.Metrics.Ascent;
                    if ( side == 0 )
                        canvas.DrawText( s, img.MidX - gap - bw - strokeWidth * 2, baseline, SKTextAlign.Right, font, paint );
                    else
                        canvas.DrawText( s, img.MidX + gap + bw + strokeWidth * 2, baseline, SKTextAlign.Left, font, paint );
                }
            }
            return legend;
        }
        /// <summary>
        /// Builds the bar caches once, while BarsDelta is empty. For each bar, BarsDT gets the
        /// highest left and right readings of the columns mapped to it. BarsDelta gets the highest
        /// left-over-right and right-over-left differences, less deltaAvg. Peaks start at 0, so a
        /// difference that is never positive leaves its bar at 0. A Full or segmental scan gets 25
        /// bars and any other scan gets 7.
        /// </summary>
        public void CalcBars()
        {
            Global.Safe( GetType( ).Name, async ( ) =>
            {
                if ( BarsDelta.Length == 0 )
                {
                    deltaAvg = 0;

                    // With CenterBarGraph the mean left-minus-right difference is removed. A scan
                    // whose left side reads 0.2 higher throughout then shows bars only where it
                    // departs from that.
                    if ( Global.Settings.CenterBarGraph )
                    {
                        for ( int i = 0; i < ( Data.Length / 2 ); i++ )
                        {
                            deltaAvg += Data[ 0, i ] - Data[ 1, i ];
                        }
                        deltaAvg /= ( Data.Length / 2 );
                    }

                    if ( Full || SegmentalIndex > 0 )
                    {
                        //Must be a full scan
                        BarsDelta = new float[ 2, 25 ];
                        BarsDT = new float[ 2, 25 ];
                        for ( int i = 0; i < 2; i++ )
                        {
                            for ( int j = 0; j < 25; j++ )
                            {
                                BarsDelta[ i, j ] = 0;
                                BarsDT[ i, j ] = 0;
                            }
                        }
                        if ( SegmentalIndex == 0 )
                        {
                            for ( int i = 0; i < ( Data.Length / 2 ); i++ )
                            {
                                // Columns map by position down the scan. The first 20% spread over
                                // bars 0 to 6 at 35 per unit, the next 40% over 7 to 18 at 30 per
                                // unit, and the last 40% over 19 to 24 at 15 per unit. With 200
                                // columns, column 130 has progress 0.65 and goes to floor(0.05 ×
                                // 15) + 19 = 19.
                                float progress = ( float )i / ( float )( Data.Length / 2 );
                                int CurBar = ( int )Math.Floor( ( progress - 0.6f ) * 15 ) + 19;
                                if ( progress < 0.6f )
                                {
                                    CurBar = ( int )Math.Floor( ( progress - 0.2f ) * 30 ) + 7;
                                }
                                if ( progress < 0.2f )
                                {
                                    CurBar = ( int )Math.Floor( progress * 35 );
                                }

                                if ( Data[ 0, i ] > BarsDT[ 0, CurBar ] )
                                {
                                    BarsDT[ 0, CurBar ] = Data[ 0, i ];
                                }
                                if ( Data[ 1, i ] > BarsDT[ 1, CurBar ] )
                                {
                                    BarsDT[ 1, CurBar ] = Data[ 1, i ];
                                }

                                // Row 0 keeps the largest amount by which left exceeds right, and
                                // row 1 the reverse. deltaAvg is subtracted from one and added to
                                // the other, so both measure from the same centre.
                                if ( Data[ 0, i ] - Data[ 1, i ] - deltaAvg > BarsDelta[ 0, CurBar ] )
                                {
                                    BarsDelta[ 0, CurBar ] = Data[ 0, i ] - Data[ 1, i ] - deltaAvg;
                                }
                                if ( Data[ 1, i ] - Data[ 0, i ] + deltaAvg > BarsDelta[ 1, CurBar ] )
                                {
                                    BarsDelta[ 1, CurBar ] = Data[ 1, i ] - Data[ 0, i ] + deltaAvg;
                                }
                            }
                        }
                        else
                        {
                            for ( int i = 0; i < SegmentalIndex; i++ )
                            {
                                // The first run's SegmentalIndex columns spread evenly over bars 0
                                // to 6. With 40 columns, column 25 goes to floor(25 / 40 × 7) = 4.
                                int CurBar = ( int )Math.Floor( ( float )i / SegmentalIndex * 7 );
                                if ( Data[ 0, i ] > BarsDT[ 0, CurBar ] )
                                {
                                    BarsDT[ 0, CurBar ] = Data[ 0, i ];
                                }
                                if ( Data[ 1, i ] > BarsDT[ 1, CurBar ] )
                                {
                                    BarsDT[ 1, CurBar ] = Data[ 1, i ];
                                }

                                if ( Data[ 0, i ] - Data[ 1, i ] - deltaAvg > BarsDelta[ 0, CurBar ] )
                                {
                                    BarsDelta[ 0, CurBar ] = Data[ 0, i ] - Data[ 1, i ] - deltaAvg;
                                }
                                if ( Data[ 1, i ] - Data[ 0, i ] + deltaAvg > BarsDelta[ 1, CurBar ] )
                                {
                                    BarsDelta[ 1, CurBar ] = Data[ 1, i ] - Data[ 0, i ] + deltaAvg;
                                }
                            }
                            for ( int i = 0; i < ( Data.Length / 2 - SegmentalIndex ); i++ )
                            {
                                // The second run fills bars 19 to 24, while bars 7 to 18 stay 0
                                // and are skipped when drawn.
                                int CurBar = ( int )Math.Floor( ( float )i / ( Data.Length / 2 - SegmentalIndex ) * 6 ) + 19;
                                if ( Data[ 0, i + SegmentalIndex ] > BarsDT[ 0, CurBar ] )
                                {
                                    BarsDT[ 0, CurBar ] = Data[ 0, i + SegmentalIndex ];
                                }
                                if ( Data[ 1, i + SegmentalIndex ] > BarsDT[ 1, CurBar ] )
                                {
                                    BarsDT[ 1, CurBar ] = Data[ 1, i + SegmentalIndex ];
                                }

                                if ( Data[ 0, i + SegmentalIndex ] - Data[ 1, i + SegmentalIndex ] - deltaAvg > BarsDelta[ 0, CurBar ] )
                                {
                                    BarsDelta[ 0, CurBar ] = Data[ 0, i + SegmentalIndex ] - Data[ 1, i + SegmentalIndex ] - deltaAvg;
                                }
                                if ( Data[ 1, i + SegmentalIndex ] - Data[ 0, i + SegmentalIndex ] + deltaAvg > BarsDelta[ 1, CurBar ] )
                                {
                                    BarsDelta[ 1, CurBar ] = Data[ 1, i + SegmentalIndex ] - Data[ 0, i + SegmentalIndex ] + deltaAvg;
                                }
                            }
                        }
                    }
                    else
                    {
                        //Segmental
                        BarsDelta = new float[ 2, 7 ];
                        BarsDT = new float[ 2, 7 ];
                        for ( int i = 0; i < 2; i++ )
                        {
                            for ( int j = 0; j < 7; j++ )
                            {
                                BarsDelta[ i, j ] = 0;
                                BarsDT[ i, j ] = 0;
                            }
                        }
                        for ( int i = 0; i < ( Data.Length / 2 ); i++ )
                        {
                            // The whole scan spreads evenly over 7 bars, so with 70 columns each
                            // bar takes 10.
                            int CurBar = ( int )Math.Floor( ( float )i / ( Data.Length / 2 ) * 7 );
                            if ( Data[ 0, i ] > BarsDT[ 0, CurBar ] )
                            {
                                BarsDT[ 0, CurBar ] = Data[ 0, i ];
                            }
                            if ( Data[ 1, i ] > BarsDT[ 1, CurBar ] )
                            {
                                BarsDT[ 1, CurBar ] = Data[ 1, i ];
                            }

                            if ( Data[ 0, i ] - Data[ 1, i ] - deltaAvg > BarsDelta[ 0, CurBar ] )
                            {
                                BarsDelta[ 0, CurBar ] = Data[ 0, i ] - Data[ 1, i ] - deltaAvg;
                            }
                            if ( Data[ 1, i ] - Data[ 0, i ] + deltaAvg > BarsDelta[ 1, CurBar ] )
                            {
                                BarsDelta[ 1, CurBar ] = Data[ 1, i ] - Data[ 0, i ] + deltaAvg;
                            }
                        }
                    }
                }
            } );
        }
    }
}
