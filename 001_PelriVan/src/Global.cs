/*
 * Collects shared helpers: packing an SKColor into a 24-bit RGB integer, an image record that
 * fetches and caches its bitmap on first access, a port name that sorts COM ports by number, and a
 * reader for fixed-width binary records. CImportAdapter copies its source stream into memory once.
 * Each Get call then consumes the next field in order through one scratch buffer, so fields must
 * be read in the same sequence and widths they were written with.
 */
global using Microsoft.Maui.Graphics;
global using SkiaSharp;
global using SkiaSharp.Views.Maui;

using CommunityToolkit.Maui.Views;
using Maui.DataGrid;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Media;

namespace PelriVan
{
    internal static class SKColorExtensions
    {
        public static int ToInt(this SKColor color)
        {
            // Alpha is dropped; red 0x12, green 0x34, blue 0x56 gives 0x123456, that is 1193046.
            return (color.Red << 16) | (color.Green << 8) | color.Blue;
        }
    }

    public class ImageData : IDisposable
    {
        public Guid ImageID;
        public DateTime ImageDateTime;
        private SKImage? _Image;
        // Image is now fetched on-demand
        public SKImage? Image
        {
            get
            {
                if (_Image is null)
                {
                    try
                    {
                        // Blocks the caller on a thread-pool fetch; if the fetch throws or returns
                        // null, the field stays null and the next access tries again.
                        byte[]? data = Task.Run(() => Global.API.GetImage(ImageID)).GetAwaiter().GetResult();
                        if (data is not null) _Image = SKImage.FromEncodedData(data);
                    }
                    catch (Exception ex)
                    {
                        Global.ErrorLog($"ImageData.Image - {ex}", true);
                    }
                }
                return _Image;
            }
        }

        // Set to true when image is fully loaded
        public bool Loaded => _Image is not null;

        public string Name = "";

        public ImageData(Guid ImageID, DateTime ImageDateTime, string Name)
        {
            this.ImageID = ImageID;
            this.ImageDateTime = ImageDateTime;
            this.Name = Name;
        }

        /// <summary>
        /// Wraps an already decoded image, so the Image getter returns it without fetching.
        /// </summary>
        public ImageData(SKImage image, DateTime ImageDateTime)
        {
            _Image = image;
            this.ImageDateTime = ImageDateTime;
        }

        public override string ToString()
        {
            return (Name);
        }

        public void Dispose()
        {
            Global.Safe(GetType().Name, async () =>
            {
                // Dispose(bool) checks the disposed flag, so calling Dispose a second time does
                // nothing further.
                Dispose(true);
                GC.SuppressFinalize(this);
            });
        }

        // Set to true after the Dispose (bool disposing) method has been successfully called.
        private bool disposed = false;

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;

            if (disposing)
            {
                _Image?.Dispose();
                _Image = null;
            }

            // Note disposing has been done.
            disposed = true;
        }
    }

    internal class Port(string name, string description = "") : IComparable<Port>
    {
        public string Name { get; set; } = name;
        public string Description { get; set; } = description;

        public int CompareTo(Port? comparePort)
        {
            // A null value means that this object is greater.
            if (comparePort == null)
            {
                return 1;
            }
            else
            {
                // When both names contain COM, the digits after it are compared as numbers, so
                // COM2 sorts before COM10, an order that string comparison would reverse; if
                // either tail is not an integer, plain string comparison decides.
                if (Name.Contains("COM",StringComparison.CurrentCultureIgnoreCase) && comparePort.Name.Contains("COM",StringComparison.CurrentCultureIgnoreCase))
                {
                    if (int.TryParse(Name[(Name.IndexOf("COM") + 3)..],out int value1) && 
                        int.TryParse(comparePort.Name[(comparePort.Name.IndexOf("COM") + 3)..], out int value2))
                    {
                        return value1.CompareTo(value2);
                    }
                    return Name.CompareTo(comparePort.Name);
                }
                else return Name.CompareTo(comparePort.Name);
            }
        }
    }

    public class CImportAdapter
    {
        private readonly Stream fs;
        /// <summary>
        /// A scratch buffer that every Get call reuses and overwrites; it must be at least as long
        /// as the widest field requested.
        /// </summary>
        public byte[] Buf { get; set; }
        public long Length => fs.Length;
        /// <summary>
        /// The imported file's name, for the error log.
        /// </summary>
        public string Filename { get; set; } = "";

        public double GetDouble()
        {
            // ReadExactly throws if the stream ends before all requested bytes are read; the bytes
            // are decoded in the machine's byte order.
            fs.ReadExactly(Buf, 0, 8);
            return BitConverter.ToDouble(Buf, 0);
        }

        public int GetInt()
        {
            fs.ReadExactly(Buf, 0, 4);
            return BitConverter.ToInt32(Buf, 0);
        }

        public string GetString(int len)
        {
            // Fields are length-prefixed: byte 0 holds the character count and the following bytes
            // are cast one by one to char, so len 11 with bytes 5,'H','e','l','l','o' and then
            // padding yields Hello.
            fs.ReadExactly(Buf, 0, len);
            //pascal string
            string Output = "";
            for (int i = 1; i < Buf[0] + 1 && i < len + 1; i++)
                Output += (char)Buf[i];
            return Output;
        }

        public DateTime GetDateTime(int len)
        {
            DateTime Output = DateTime.MinValue;
            fs.ReadExactly(Buf, 0, len);
            string TempDate = "";
            for (int i = 1; i < Buf[0] + 1 && i < len + 1; i++)
                TempDate += (char)Buf[i];
            if (TempDate != "")
            {
                // Periods are stripped and a trailing A or P gets an M appended, so a.m. becomes
                // am and a lone trailing p becomes pM.
                while (TempDate.Contains('.'))
                    TempDate = TempDate.Remove(TempDate.IndexOf('.'), 1);
                if (TempDate.ToUpper()[^1] == 'A' || TempDate.ToUpper()[^1] == 'P')
                    TempDate += 'M';
                // en-US is tried first, so an ambiguous numeric date is read month-first; en-AU
                // only handles strings that en-US rejects, such as ones with a day above 12. If
                // both fail, the result is DateTime.MinValue and the text is logged.
                if (!DateTime.TryParse(TempDate, System.Globalization.CultureInfo.CreateSpecificCulture("en-US"), System.Globalization.DateTimeStyles.None, out Output))
                {
                    if (!DateTime.TryParse(TempDate, System.Globalization.CultureInfo.CreateSpecificCulture("en-AU"), System.Globalization.DateTimeStyles.None, out Output))
                    {
                        Output = DateTime.MinValue;
                        Global.ErrorLog(TempDate + " is not a valid Date/Time.", true);
                    }
                    // Reached only when en-US failed; a value parsed by en-AU with a year after
                    // 2014 is also written to the error log.
                    if (Output.Year > 2014) Global.ErrorLog(Output.ToString(), true);
                }
            }
            return Output;
        }

        public DateTime GetDate(int len)
        {
            fs.ReadExactly(Buf, 0, len);
            string? TempDate = "";
            for (int i = 1; i < Buf[0] + 1 && i < len + 1; i++)
                TempDate += (char)Buf[i];
            // An empty field returns DateTime.MinValue without logging; unlike GetDateTime,
            // periods and AM/PM suffixes are not adjusted.
            if (TempDate == "") return DateTime.MinValue;
            if (!DateTime.TryParse(TempDate, System.Globalization.CultureInfo.CreateSpecificCulture("en-US"), System.Globalization.DateTimeStyles.None, out DateTime Output))
            {
                if (!DateTime.TryParse(TempDate, System.Globalization.CultureInfo.CreateSpecificCulture("en-AU"), System.Globalization.DateTimeStyles.None, out Output))
                {
                    Output = DateTime.MinValue;
                    Global.ErrorLog(TempDate + " is not a valid Date/Time.", true);
                }
                if (Output.Year > 2014) Global.ErrorLog(Output.ToString(), true);
            }
            return Output;
        }

        public int ReadByte()
        {
            // Returns -1 at the end of the copied data instead of throwing.
            return fs.ReadByte();
        }

        public int Read(byte[] buf, int offset, int count)
        {
            return fs.Read(buf, offset, count);
        }

        public CImportAdapter(Stream FS)
        {
            // The source is copied in full and rewound, so Length is known up front and later
            // reads never touch the caller's stream.
            fs = CopyToOwnedStream(FS);
            Buf = new byte[256];
        }

        public CImportAdapter(int length, Stream FS)
        {
            fs = CopyToOwnedStream(FS);
            // Use this overload when a field wider than the default 256 bytes must be read.
            Buf = new byte[length];
        }

        private static MemoryStream CopyToOwnedStream(Stream FS)
        {
            MemoryStream owned = new();
            FS.CopyTo(owned);
            owned.Position = 0;
            return owned;
        }
    }
}
