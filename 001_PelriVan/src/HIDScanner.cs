using System.Text;
using HidSharp;

namespace PelriVan;

/// <summary>
/// The USB HID scanner (VendorId/ProductId). One instance stays first in Global.Scanners and is
/// attached while the unit is plugged in. Input reports carry the scanner's text after the report
/// ID, padded with zeros; host commands go out the same way in output reports. The text protocol
/// is the Scanner base's; the serial is the unit's USB serial number, the calibration the
/// service's record for it.
/// </summary>
public class HIDScanner : Scanner
{
    private static HIDScanner? instance;
    public bool _isAttached;
    private HidDevice? device;
    private HidStream? stream;
    /// <summary>
    /// Text received by the read thread and not yet taken by ReadData.
    /// </summary>
    private readonly StringBuilder received = new();

    private HIDScanner() => Found = true;

    public static void OnDeviceListChanged(object? sender, DeviceListChangedEventArgs e)
    {
        Global.Safe(nameof(HIDScanner), async () =>
        {
            if (instance == null || !Global.Scanners.Contains(instance))
            {
                instance ??= new HIDScanner();
                Global.Scanners.Insert(0, instance);
            }
            HidDevice? found = DeviceList.Local.GetHidDevices(VendorId, ProductId).FirstOrDefault();
            if (found == null)
                instance.Detach();
            else if (!instance._isAttached)
                instance.Attach(found);
        });
    }

    private void Attach(HidDevice hid)
    {
        // The serial stays 0 until a unit with a known serial and calibration is attached.
        if (!uint.TryParse(hid.GetSerialNumber(), out uint serial) || !LoadCalibration(serial)) return;
        if (!hid.TryOpen(out HidStream s)) return;
        s.ReadTimeout = Timeout.Infinite;
        device = hid;
        stream = s;
        _isAttached = true;
        new Thread(() => ReadReports(s, hid.GetMaxInputReportLength())) { IsBackground = true, Name = nameof(HIDScanner) }.Start();
    }

    private void Detach()
    {
        _isAttached = false;
        stream?.Dispose();
        stream = null;
        device = null;
    }

    private void ReadReports(HidStream s, int reportLength)
    {
        byte[] report = new byte[reportLength];
        try
        {
            while (true)
            {
                int count = s.Read(report);
                if (count <= 1) continue;
                int end = Array.IndexOf(report, (byte)0, 1, count - 1);
                lock (received)
                    received.Append(Encoding.ASCII.GetString(report, 1, (end < 0 ? count : end) - 1));
            }
        }
        catch (Exception e)
        {
            // The stream ends when the unit is unplugged or detached.
            Global.ScannerLog("HID read ended: " + e.Message + Environment.NewLine);
        }
    }

    public override void Dispose()
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            Global.ScannerLog("", true);
            Detach();
        });
    }

    public override void Write(string data)
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            Global.ScannerLog(">" + data + Environment.NewLine);
            if (stream == null || device == null) return;
            byte[] report = new byte[device.GetMaxOutputReportLength()];
            Encoding.ASCII.GetBytes(data, 0, Math.Min(data.Length, report.Length - 1), report, 1);
            stream.Write(report);
        });
    }

    public override void ReadData()
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            string S;
            lock (received)
            {
                S = received.ToString();
                received.Clear();
            }
            if (S == "") return;
            Global.ScannerLog(S);
            readBuffer += Verify(S);
        });
    }
}
