namespace PelriVan;

/// <summary>
/// The ROM device in use: a serial port (setting "ROMPort", kept as saved, e.g. COM4 or
/// /dev/ttyUSB0) or a Bluetooth device name (setting "ROMBLEDevice"); Setup sets one and clears
/// the other.
/// </summary>
public static class ROMCalInterface
{
    public static string SerialPort { get; set; } = "";
    public static string BLEDevice { get; set; } = "";

    public static bool UseBLE => !string.IsNullOrEmpty(BLEDevice);

    public static void LoadROMCalibrations()
    {
        SerialPort = DBHelper.DBSQLite.GetSetting("ROMPort");
        BLEDevice = DBHelper.DBSQLite.GetSetting("ROMBLEDevice");
    }

    public static void SaveROMCalibrations()
    {
        DBHelper.DBSQLite.SetSetting("ROMPort", SerialPort);
        DBHelper.DBSQLite.SetSetting("ROMBLEDevice", BLEDevice);
    }
}
