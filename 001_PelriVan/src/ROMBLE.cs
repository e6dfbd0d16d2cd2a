using System.Text;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace PelriVan;

/// <summary>
/// The Bluetooth ROM sensor: an RN4678 transparent UART (as TestPage2) carrying the serial ROM
/// sensor's line protocol. It finds the named device, connects, reconnects after a loss, and checks
/// or runs the zeroing itself (as ROMTestPage does on a serial port) before it reports Connected;
/// from then on the received text goes to DataReceived. Events are raised on the main thread.
/// </summary>
public class ROMBLE
{
    public enum ConnectionState { NotFound, Found, Connecting, Initializing, Zeroing, Connected, Disconnected }

    private static readonly Guid TuartServiceUuid = new("49535343-FE7D-4AE5-8FA9-9FAFD205E455");
    private static readonly Guid TuartRxUuid = new("49535343-8841-43F4-A8D4-ECBE34729BB3");
    private static readonly Guid TuartTxUuid = new("49535343-1E4D-4BD9-BA61-23C647249616");

    // The zeroing limits ROMTestPage uses on a serial port.
    private const int ZeroCounts = 25;
    private const float ZeroThresh = 0.2f;

    enum ZeroStep { Check, WaitForReset, WaitFor0, TakingData }

    public string DeviceName { get; }
    public ConnectionState State { get; private set; } = ConnectionState.NotFound;
    /// <summary>
    /// The B unit is worn on glasses; chosen at zeroing (r2 instead of r1).
    /// </summary>
    public bool UseGlasses { get; set; }

    public event EventHandler<ConnectionState>? StateChanged;
    public event EventHandler<string>? DataReceived;

    private readonly IAdapter adapter = CrossBluetoothLE.Current.Adapter;
    private readonly char[] splitChar = { ' ', '\r', '\n', ',', ':', '\t' };
    private IDevice? device;
    private ICharacteristic? writeCharacteristic;
    private ICharacteristic? notifyCharacteristic;
    private Task writes = Task.CompletedTask;
    private bool running;
    private bool connecting;
    private string inData = "";
    private ZeroStep zeroStep;
    private int zeroDataCount;
    private float maxZero;
    private readonly float[] angleLock = new float[6];

    public ROMBLE(string deviceName) => DeviceName = deviceName;

    /// <summary>
    /// Starts finding and connecting the device; does nothing while it is already running.
    /// </summary>
    public void Connect()
    {
        if (running) return;
        running = true;
        adapter.DeviceConnectionLost += OnConnectionLost;
        adapter.DeviceDisconnected += OnConnectionLost;
        _ = RunConnectLoop();
    }

    public void Disconnect()
    {
        running = false;
        adapter.DeviceConnectionLost -= OnConnectionLost;
        adapter.DeviceDisconnected -= OnConnectionLost;
        _ = DropConnection();
        SetState(ConnectionState.Disconnected);
    }

    /// <summary>
    /// Sends a command as text, in order after the ones before it.
    /// </summary>
    public void Write(string data)
    {
        ICharacteristic? c = writeCharacteristic;
        if (c == null) return;
        byte[] bytes = Encoding.UTF8.GetBytes(data);
        writes = writes.ContinueWith(_ => c.WriteAsync(bytes)).Unwrap();
    }

    /// <summary>
    /// Asks the device whether it is zeroed: "Z+" ends with Connected, any other "Z" reply starts
    /// taking zero data. Before the link is up, the connection runs it once connected.
    /// </summary>
    public void CheckZero()
    {
        if (writeCharacteristic == null) return;
        inData = "";
        zeroStep = ZeroStep.Check;
        SetState(ConnectionState.Initializing);
        Write("n");
        Write("g");
    }

    /// <summary>
    /// Resets the device and zeroes it again.
    /// </summary>
    public void Zero()
    {
        if (writeCharacteristic == null) return;
        inData = "";
        Write("z");
        Write(UseGlasses ? "r2" : "r1");
        Write("r0");
        zeroStep = ZeroStep.WaitForReset;
        SetState(ConnectionState.Zeroing);
    }

    private async Task RunConnectLoop()
    {
        if (connecting) return;
        connecting = true;
        while (running && writeCharacteristic == null)
        {
            try
            {
                await ConnectOnce();
            }
            catch (Exception e)
            {
                Global.ErrorLog("ROMBLE-" + DeviceName + " " + e.Message, false);
                await DropConnection();
            }
            if (writeCharacteristic == null)
                await Task.Delay(1000);
        }
        connecting = false;
    }

    private async Task ConnectOnce()
    {
        SetState(ConnectionState.NotFound);
        if (CrossBluetoothLE.Current.State != BluetoothState.On) return;
        device = adapter.ConnectedDevices.Concat(adapter.DiscoveredDevices).FirstOrDefault(d => d.Name == DeviceName);
        if (device == null)
        {
            adapter.DeviceDiscovered += OnDeviceDiscovered;
            // Ends at the adapter's scan timeout, or when the device is seen.
            await adapter.StartScanningForDevicesAsync();
            adapter.DeviceDiscovered -= OnDeviceDiscovered;
        }
        if (device == null || !running) return;
        SetState(ConnectionState.Found);
        SetState(ConnectionState.Connecting);
        await adapter.ConnectToDeviceAsync(device);
        IService service = (await device.GetServicesAsync()).FirstOrDefault(s => s.Id == TuartServiceUuid)
            ?? throw new Exception("Transparent UART service not found");
        var characteristics = await service.GetCharacteristicsAsync();
        notifyCharacteristic = characteristics.First(c => c.Id == TuartTxUuid);
        notifyCharacteristic.ValueUpdated += OnValueUpdated;
        await notifyCharacteristic.StartUpdatesAsync();
        writeCharacteristic = characteristics.First(c => c.Id == TuartRxUuid);
        MainThread.BeginInvokeOnMainThread(CheckZero);
    }

    private async Task DropConnection()
    {
        IDevice? d = device;
        ICharacteristic? n = notifyCharacteristic;
        device = null;
        writeCharacteristic = notifyCharacteristic = null;
        try
        {
            if (n != null)
            {
                n.ValueUpdated -= OnValueUpdated;
                await n.StopUpdatesAsync();
            }
            if (d != null)
                await adapter.DisconnectDeviceAsync(d);
        }
        catch (Exception e)
        {
            Global.ErrorLog("ROMBLE-" + DeviceName + " " + e.Message, false);
        }
    }

    private void OnDeviceDiscovered(object? sender, DeviceEventArgs e)
    {
        if (e.Device.Name != DeviceName) return;
        device = e.Device;
        _ = adapter.StopScanningForDevicesAsync();
    }

    private void OnConnectionLost(object? sender, DeviceEventArgs e)
    {
        if (device == null || e.Device.Id != device.Id) return;
        _ = DropConnection();
        SetState(ConnectionState.Disconnected);
        if (running)
            _ = RunConnectLoop();
    }

    private void OnValueUpdated(object? sender, CharacteristicUpdatedEventArgs e)
    {
        string text = Encoding.UTF8.GetString(e.Characteristic.Value);
        MainThread.BeginInvokeOnMainThread(() => Received(text));
    }

    private void Received(string text)
    {
        if (State == ConnectionState.Connected)
        {
            DataReceived?.Invoke(this, text);
            return;
        }
        inData += text;
        while (State != ConnectionState.Connected && inData.IndexOf('\n') is var index and >= 0)
        {
            var split = inData[..index].Split(splitChar, StringSplitOptions.RemoveEmptyEntries);
            inData = inData[(index + 1)..];
            if (split.Length > 0)
                ProcessZeroLine(split);
        }
    }

    /// <summary>
    /// The zeroing lines of ROMTestPage.ProcessLine: "Z"/"Z+" answers the check, "A Unit" ends the
    /// reset, the first 8-field "Acc" record starts the data, "D" records carry six angles, and an
    /// "Acc ON" report is answered with "u" (zeroing expects acceleration off).
    /// </summary>
    private void ProcessZeroLine(string[] split)
    {
        if (split.Length == 2 && split[0] == "Acc" && split[1] == "ON")
            Write("u");
        if (zeroStep == ZeroStep.Check && split.Length == 1 && split[0][0] == 'Z')
        {
            Write("g");
            Write("n");
            if (split[0].StartsWith("Z+"))
                SetState(ConnectionState.Connected);
            else
                StartTakingData();
        }
        else if (zeroStep == ZeroStep.WaitForReset && split.Length == 2 && split[0] == "A" && split[1] == "Unit")
            zeroStep = ZeroStep.WaitFor0;
        else if (zeroStep == ZeroStep.WaitFor0 && split.Length == 8 && split[0] == "Acc")
        {
            Write("g");
            StartTakingData();
        }
        else if (zeroStep == ZeroStep.TakingData && split.Length == 7 && split[0] == "D")
        {
            zeroDataCount++;
            for (int i = 0; i < 6; i++)
            {
                if (!float.TryParse(split[i + 1], out float a)) continue;
                if (float.IsNaN(angleLock[i])) angleLock[i] = a;
                maxZero = Math.Max(maxZero, Math.Abs(a - angleLock[i]));
            }
            if (maxZero > ZeroThresh)
                Zero();
            else if (zeroDataCount > ZeroCounts)
            {
                Write("o"); // Turn On Acceleration
                Write("n"); // Normal data
                Write("r0");
                SetState(ConnectionState.Connected);
            }
        }
    }

    private void StartTakingData()
    {
        zeroStep = ZeroStep.TakingData;
        zeroDataCount = 0;
        maxZero = 0;
        Array.Fill(angleLock, float.NaN);
        SetState(ConnectionState.Zeroing);
    }

    private void SetState(ConnectionState state)
    {
        if (State == state) return;
        State = state;
        MainThread.BeginInvokeOnMainThread(() => StateChanged?.Invoke(this, state));
    }
}
