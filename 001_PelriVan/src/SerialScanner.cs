using RJCP.IO.Ports;

namespace PelriVan;

/// <summary>
/// Scanner on a serial port (setting Scanner{serial}Port). The text protocol is the Scanner base's;
/// this class only moves the bytes. The calibration comes from the service's record for the serial.
/// </summary>
public class SerialScanner : Scanner
{
    /// <summary>
    /// Same rate as the FTDI unit, 8 data bits, no parity, one stop bit.
    /// </summary>
    const int BaudRate = 38400;
    private SerialPortStream? port;

    /// <summary>
    /// The port name as stored, e.g. COM3 or /dev/ttyUSB0.
    /// </summary>
    public string PortName { get; set; } = "";

    public bool IsOpen => port?.IsOpen ?? false;

    /// <summary>
    /// Returns null when the serial has no calibration record ("not found in database").
    /// </summary>
    public static SerialScanner? LoadScanner(uint serial)
    {
        SerialScanner scanner = new()
        {
            Found = true,
            PortName = DBHelper.DBSQLite.GetSetting($"Scanner{serial}Port", "")
        };
        return scanner.LoadCalibration(serial) ? scanner : null;
    }

    /// <summary>
    /// A port that fails to open leaves the scanner closed with the reason in ErrorState.
    /// </summary>
    public void Open()
    {
        Close();
        try
        {
            port = new SerialPortStream(PortName, BaudRate);
            port.Open();
            ErrorState = "";
        }
        catch (Exception e)
        {
            Global.ErrorLog("Serial1-" + PortName + " " + e.Message, true);
            port?.Dispose();
            port = null;
            ErrorState = " " + e.Message;
        }
    }

    public void Close()
    {
        port?.Dispose();
        port = null;
    }

    public override void Dispose()
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            Global.ScannerLog("", true);
            Close();
        });
    }

    public override void Write(string data)
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            Global.ScannerLog(">" + data + Environment.NewLine);
            if (IsOpen)
                port!.Write(data);
        });
    }

    public override void ReadData()
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            if (!IsOpen) return;
            string S;
            try
            {
                S = port!.ReadExisting();
            }
            catch (Exception e)
            {
                // A failed read (e.g. the adapter was unplugged) closes the port; the scanner stays
                // listed and is opened again with the next patient.
                ErrorState = " " + e.Message;
                Close();
                return;
            }
            if (S == "") return;
            Global.ScannerLog(S);
            readBuffer += Verify(S);
        });
    }
}
