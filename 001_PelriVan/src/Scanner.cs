/*
 * Base for scanner units: holds the calibration arrays sf and os, each with a base copy, a text
 * receive buffer and the unit's serial, and leaves reading, writing and disposal to subclasses.
 * Subclasses fill readBuffer in ReadData, and the buffer methods then peek at it, drain it or
 * split it into lines. Static members keep Global.Scanners in step with the hardware: Init hooks
 * HID device changes and loads the serial units listed in the settings table, and UpdateScanners
 * polls every unit, drops those no longer Found and searches for FTDI units now and then.
 * Calibration comes from the service or a stored copy, and local adjustments from the settings are
 * added to it.
 */
using System.Text;
using RenbeNex.Application.Contracts;
using static PelriVan.DBHelper;

namespace PelriVan;

public abstract class Scanner
{
    public bool Found;
    public long Serial;
    public DateTime LastCal;
    /// <summary>
    /// Verify keeps only characters in this set, and any other character is logged and dropped.
    /// </summary>
    const string allowedChars = "1234567890ABCDEFTYPowerOnRfc =AmbitNMd,\n\0";
    protected string readBuffer="";
    public static bool Change { get; set; }
    public int[] sf=new int[3];
    public int[] os=new int[3];
    public int[] basesf = new int[3];
    public int[] baseos = new int[3];
    public string serialStr="";
    public string ErrorState="";
    public DateTime adjTime=DateTime.MinValue;
    public void ClearBuffer() =>
        readBuffer = "";

    /// <summary>
    /// True when a current value differs from the base copy taken in LoadCalibration before local
    /// adjustments, so adjustments that changed a value or later edits to the arrays make it true.
    /// </summary>
    public bool AdjustedCal() => basesf[0] != sf[0] || basesf[1] != sf[1] || basesf[2] != sf[2] 
        || baseos[0] != os[0] || baseos[1] != os[1] || baseos[2] != os[2];

    public bool FoundT() => readBuffer.Contains('T');

    public string Peak() => readBuffer.Replace("\n", Environment.NewLine);
    public string ReadAll()
    {
        string ret = readBuffer;
        readBuffer = "";
        return ret;
    }
    /// <summary>
    /// Calls ReadData to pull new input, then returns the text before the first '\n' and removes it
    /// along with the '\n'; for "AB\nC" it returns "AB" and leaves "C". With no complete line it
    /// returns "" and keeps the partial text.
    /// </summary>
    public string Readln()
    {
        ReadData();
        int place = readBuffer.IndexOf('\n');
        if (place < 0) return "";
        string ret = readBuffer[..place];
        readBuffer = readBuffer[(place + 1)..];
        return ret;
    }

    /// <summary>
    /// The LIKE prefix removes every settings row whose key starts with Scanner followed by this
    /// serial, such as its Port, Calibration and adjustment keys.
    /// </summary>
    public static void RemoveSerialScanner(long Serial)
    {
        Global.Safe("Scanner", async () =>
        {
            using var scope = DBHelper.NewScope();
            DBHelper.SQLite.CommandText = $"DELETE FROM Settings WHERE Key LIKE 'Scanner{Serial}%'";
            DBHelper.SQLite.ExecuteNonQuery();
        });
    }

    public static void AddSerialScanner(long Serial, string Port)
    {
        Global.Safe("Scanner", async () =>
        {
            DBHelper.DBSQLite.SetSetting($"Scanner{Serial}Port", Port);
        });
    }
    public static void LoadSerialScanners()
    {
        Global.Safe("Scanner", async () =>
        {
            using var scope = DBHelper.NewScope();
            DBHelper.SQLite.CommandText = "SELECT Key, Value FROM Settings WHERE Key LIKE 'Scanner%Port'";
            DBHelper.SQLite.ExecuteReader();
            List<string> Serials = [];
            while (DBHelper.ReaderSQLite.Read())
                Serials.Add((DBHelper.ReaderSQLite.GetString("Key") ?? "Scanner00000").Substring(7, 5));
            DBHelper.ReaderSQLite.Close();
            for (int i = 0; i < Serials.Count; i++)
            {
                if (uint.TryParse(Serials[i], out uint Num))
                {
                    // A port setting of "None" skips the unit, as does a serial already in
                    // Global.Scanners; LoadScanner may return null, and then nothing is added.
                    if (DBHelper.DBSQLite.GetSetting($"Scanner{Num}Port", "") != "None")
                    {
                        bool Found = false;
                        for (int j = 0; !Found && j < Global.Scanners.Count; j++)
                            Found |= (long)Num == Global.Scanners[j].Serial;
                        if (!Found)
                        {
                            SerialScanner? Scnr = SerialScanner.LoadScanner(Num);
                            if (Scnr != null)
                                Global.Scanners.Add(Scnr);
                        }
                    }
                }
            }
            DBHelper.ReaderSQLite.Close();
        });
    }
    public static void OpenSerialScanners()
    {
        Global.Safe("Scanner", async () =>
        {
            foreach (Scanner scanner in Global.Scanners)
                if (scanner is SerialScanner scnr)
                    scnr.Open();
        });
    }

    public static void CloseSerialScanners()
    {
        Global.Safe("Scanner", async () =>
        {
            foreach (Scanner scanner in Global.Scanners)
                if (scanner is SerialScanner scnr)
                    scnr.Close();
        });
    }
    protected static string Verify(string input)
    {
        // Empty input returns at once because the do-while below reads input[0] before it checks
        // the length. For example, "A!1" gives "A1" and logs the "!".
        if (input == "") return "";
        StringBuilder SBText=new(input.Length);
        int i = 0;
        do
        {
            if (allowedChars.Contains(input[i]))
                SBText.Append(input[i]);
            else Global.ScannerLog("Illegal Character: " + input[i] + Environment.NewLine, false);
            i++;
        } while (i < input.Length);
        return SBText.ToString();
    }

    /// <summary>
    /// Takes the calibration of a unit without its own calibration memory from the service's
    /// record for its serial (screening mode: from the copy kept in the settings when it was last
    /// loaded), then adds the local adjustments. False when no record is found.
    /// </summary>
    protected bool LoadCalibration(long serial)
    {
        CalibrationDto? cal;
        try
        {
            if (Global.Screening)
                cal = System.Text.Json.JsonSerializer.Deserialize<CalibrationDto>(DBSQLite.GetSetting($"Scanner{serial}Calibration", "null"));
            else
            {
                // Task.Run moves the service call onto the thread pool and the caller blocks for
                // its result; a thrown exception reaches the catch below, which makes the method
                // return false. A fetched record is stored for use in screening mode.
                cal = Task.Run(() => Global.API.GetCalibration(serial)).GetAwaiter().GetResult();
                if (cal != null)
                    DBSQLite.SetSetting($"Scanner{serial}Calibration", System.Text.Json.JsonSerializer.Serialize(cal));
            }
        }
        catch (Exception e)
        {
            Global.ErrorLog("Calibration-" + serial + " " + e.Message, true);
            return false;
        }
        if (cal == null) return false;
        Serial = serial;
        serialStr = "TSN" + serial;
        LastCal = cal.CalibratedUtc.ToLocalTime();
        sf[0] = cal.SF0;
        sf[2] = cal.SF2;
        os[0] = cal.OS0;
        os[1] = cal.OS1;
        os[2] = cal.OS2;
        // The base copies are taken before ApplyAdjustments, so AdjustedCal compares against the
        // calibration as received.
        basesf = (int[])sf.Clone();
        baseos = (int[])os.Clone();
        ApplyAdjustments();
        return true;
    }

    /// <summary>
    /// When the AdjDateTime setting is missing or is not a date, TryParse leaves adjTime at
    /// DateTime.MinValue and nothing is changed.
    /// </summary>
    protected void ApplyAdjustments()
    {
        // Local adjustments count only if they were saved after the calibration date
        // (LastCal) of the unit. If the unit was recalibrated after the
        // adjustments were saved, they are deleted, so the new calibration is used as
        // it stands.
        if (DateTime.TryParse(DBSQLite.GetSetting("Scanner" + Serial.ToString() + "AdjDateTime", ""), out adjTime))
        {
            if (adjTime > LastCal)
            {
                // A missing key falls back to "0", so that value is not adjusted. Text
                // that is not an integer makes int.Parse throw to the caller.
                sf[0] += int.Parse(DBSQLite.GetSetting("Scanner" + Serial.ToString() + "SF0Adj", "0"));
                sf[2] += int.Parse(DBSQLite.GetSetting("Scanner" + Serial.ToString() + "SF2Adj", "0"));
                os[0] += int.Parse(DBSQLite.GetSetting("Scanner" + Serial.ToString() + "OS0Adj", "0"));
                os[1] += int.Parse(DBSQLite.GetSetting("Scanner" + Serial.ToString() + "OS1Adj", "0"));
                os[2] += int.Parse(DBSQLite.GetSetting("Scanner" + Serial.ToString() + "OS2Adj", "0"));
            }
            else
            {
                DBSQLite.RemoveSetting("Scanner" + Serial.ToString() + "SF0Adj");
                DBSQLite.RemoveSetting("Scanner" + Serial.ToString() + "SF2Adj");
                DBSQLite.RemoveSetting("Scanner" + Serial.ToString() + "OS0Adj");
                DBSQLite.RemoveSetting("Scanner" + Serial.ToString() + "OS1Adj");
                DBSQLite.RemoveSetting("Scanner" + Serial.ToString() + "OS2Adj");
                DBSQLite.RemoveSetting("Scanner" + Serial.ToString() + "AdjDateTime");
            }
        }
    }

    public abstract void ReadData();
    public abstract void Write(string data);
    public abstract void Dispose();
    public static void Init()
    {
        // HID units are hooked first, then serial units from the settings are added to
        // Global.Scanners.
        InitHID();
        LoadSerialScanners();
    }
    public static void InitHID()
    {
        Global.Safe("Scanner", async () =>
        {
            // Removing before adding keeps a single subscription when InitHID runs again, and the
            // direct call picks up devices already attached without waiting for a change event.
            HidSharp.DeviceList.Local.Changed -= HIDScanner.OnDeviceListChanged;
            HidSharp.DeviceList.Local.Changed += HIDScanner.OnDeviceListChanged;
            HIDScanner.OnDeviceListChanged(null, new HidSharp.DeviceListChangedEventArgs());
        });
    }
    protected const int VendorId = 0x04D8;
    protected const int ProductId = 0xE4FA;
    static int repCount = 0;
    /// <summary>
    /// Returns true when Change was set since the last call, when a unit was removed or when the
    /// FTDI search reports a change; Change is cleared on every call.
    /// </summary>
    public static bool UpdateScanners()
    {
        bool ret=Change;

        Change = false;
        int i = 0;
        while (i < Global.Scanners.Count)
        {
            Global.Scanners[i].ReadData();
            if (!Global.Scanners[i].Found) 
            { 
                if(Global.Scanners[i] is FTDIScanner)
                    FTDIScanner.FTDIDevices--;
                // i is not advanced after RemoveAt because the next unit has moved into slot i;
                // the FTDI count is lowered first so it stays in step with the list.
                Global.Scanners.RemoveAt(i);
                ret=true;
                continue; 
            }
            i++;
        }
        // repCount is compared before it is incremented, so calls 1 to 11 see 0 to 10 and skip,
        // while the 12th sees 11, resets the counter and runs the FTDI search; the search
        // therefore runs on every twelfth call.
        if(repCount++ > 10)
        {
            repCount = 0;
            ret|=FTDIScanner.FindFTDIScanners();
        }
        return ret;

    }
}
