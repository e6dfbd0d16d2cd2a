/*
 * A test page with two independent tabs: a serial terminal and an XBee over BLE console. The
 * serial side lists ports through RJCP, opens a SerialPortStream, and polls it with a 50 ms
 * dispatcher timer that appends any buffered text to the output editor. The BLE side forwards
 * scans, connects and sends to the shared XBeeBLE object and reacts to its discovery, state, frame
 * and log events, which are wired once in the constructor. Sends build API frame data according to
 * the chosen mode. Leaving the page, through Close or navigation, runs Cleanup to shut both links,
 * and all output goes through Dispatcher.Dispatch so events raised off the UI thread can write to
 * the editors.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Core.Primitives;
using Plugin.BLE.Abstractions.Contracts;
using RJCP.IO.Ports;

namespace PelriVan;

public partial class XBeeTestPage : ContentPage
{
    // Completion source used by other pages to know when this page is done.
    public static TaskCompletionSource<bool> ResultCompletionSource { get; set; } = new();

    // ----- Serial tab state -----
    private readonly List<Port> _ports = new();
    /// <summary>
    /// Set only after the port is opened and the poll timer started; DisconnectSerial and
    /// OnSerialSend use it as their guard.
    /// </summary>
    private bool _serialConnected;
    private SerialPortStream? _serial;
    /// <summary>
    /// Created on connect and nulled on disconnect, so a non-null timer means polling is active.
    /// </summary>
    private IDispatcherTimer? _serialTimer;

    // ----- BLE tab state -----
    private readonly XBeeBLE _xbee = new();
    private readonly ObservableCollection<BleDeviceItem> _devices = new();
    private IDevice? _selectedDevice;
    /// <summary>
    /// NextFrameId increments before returning, so the first frame sent uses id 2.
    /// </summary>
    private byte _frameId = 1;

    public XBeeTestPage()
    {
        InitializeComponent();

        bleDevices.ItemsSource = _devices;

        baudPicker.ItemsSource = new List<uint> { 9600, 19200, 38400, 57600, 115200 };
        // Cast to uint so the selected item equals the boxed uint entries; a boxed int 9600 would
        // not match any item.
        baudPicker.SelectedItem = (uint)9600;

        // The order of these entries is the index that OnBleSend switches on: 0 AT, 1 serial text,
        // 2 MicroPython text, 3 raw hex.
        sendModePicker.ItemsSource = new List<string>
        {
            "AT command",
            "Text → Serial",
            "Text → MicroPython",
            "Raw frame hex"
        };
        sendModePicker.SelectedIndex = 0;

        LoadPorts();

        _xbee.DeviceDiscovered += OnXBeeDeviceDiscovered;
        _xbee.StateChanged += OnXBeeStateChanged;
        _xbee.FrameReceived += OnXBeeFrameReceived;
        _xbee.Log += OnXBeeLog;

        AppendSerial("> Ready\n");
        AppendBle("> Ready\n");
        // Sets the initial enabled state from _xbee.State before any state event arrives.
        UpdateBleButtons();
    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args) =>
        Global.Safe(GetType().Name, async () =>
        {
            // Registers Close as the back handler; OnNavigatedFrom releases the same delegate.
            Global.GoBackCallBack = Close;
        });

    protected override void OnNavigatedFrom(NavigatedFromEventArgs e) =>
        Global.Safe(GetType().Name, async () =>
        {
            Global.ReleaseGoBack(Close);
            // Cleanup also runs here so navigating away by any route closes both links. After
            // Close, DisconnectSerial returns early the second time because the flag is already
            // false.
            Cleanup();
        });

    private void Close() =>
        Global.Safe(GetType().Name, async () =>
        {
            Cleanup();
            // TrySetResult is used so a source that has already completed is left as is instead of
            // throwing.
            ResultCompletionSource?.TrySetResult(true);
            await Shell.Current.GoToAsync("..");
        });

    private void Cleanup() =>
        Global.Safe(GetType().Name, async () =>
        {
            DisconnectSerial();
            await _xbee.DisconnectAsync();
        });

    // ===================================================================
    // Serial tab
    // ===================================================================

    private void LoadPorts()
    {
        Global.Safe(GetType().Name, async () =>
        {
            _ports.Clear();

            // Use RJCP.IO.Ports to get readable port names and descriptions
            using var portNames = new SerialPortStream();
            foreach (var desc in portNames.GetPortDescriptions())
            {
                _ports.Add(new Port(desc.Port, desc.Description));
            }

            // The picker labels are built after sorting, so a picker index maps directly to the
            // same index in _ports.
            _ports.Sort();

            portPicker.ItemsSource = _ports.Select(p =>
                $"{p.Description} ({p.Name})"
            ).ToList();

            // -1 clears the selection when no ports were found, which the connect handler then
            // rejects.
            portPicker.SelectedIndex = _ports.Count > 0 ? 0 : -1;
        });
    }



    private void OnRefreshPortsClicked(object? sender, EventArgs e) =>
        Global.Safe(GetType().Name, async () =>
        {
            LoadPorts();
            AppendSerial("> Ports refreshed\n");
        });

    private void OnSerialConnectClicked(object? sender, EventArgs e) =>
        Global.Safe(GetType().Name, async () =>
        {
            // The range check also covers a picker index left over from before a refresh shrank
            // the list.
            if (portPicker.SelectedIndex < 0 || portPicker.SelectedIndex >= _ports.Count)
            {
                await DisplayAlertAsync("Serial", "Select a port first.", "OK");
                return;
            }

            var port = _ports[portPicker.SelectedIndex].Name;
            // Falls back to 9600 when no baud rate is selected.
            uint baud = baudPicker.SelectedItem is uint b ? b : 9600;

            AppendSerial($"> Connecting to {port} @ {baud}…\n");

            try
            {
                _serial = new SerialPortStream(port, (int)baud);

                _serial.Open();
                // Drops bytes that arrived before connecting, so the output only shows data
                // received from now on.
                _serial.DiscardInBuffer();

                // A dispatcher timer fires Tick on the UI thread, so reads and editor updates
                // happen there.
                _serialTimer = Dispatcher.CreateTimer();
                _serialTimer.Interval = TimeSpan.FromMilliseconds(50);
                _serialTimer.Tick += OnSerialTimerTick;
                _serialTimer.Start();

                _serialConnected = true;
                SetSerialButtons();
                AppendSerial($"> Connected to {port}\n");
            }
            catch (Exception ex)
            {
                AppendSerial($"> Connect failed: {ex.Message}\n");
                await DisplayAlertAsync("Serial", ex.Message, "OK");
            }
        });

    private void OnSerialDisconnectClicked(object? sender, EventArgs e) =>
        Global.Safe(GetType().Name, async () =>
        {
            DisconnectSerial();
            AppendSerial("> Disconnected\n");
        });

    private void DisconnectSerial()
    {
        if (!_serialConnected)
        {
            return;
        }

        // Cleared first so repeated calls, such as Close followed by OnNavigatedFrom, return at
        // the guard.
        _serialConnected = false;

        // The timer is stopped before the port closes so no tick reads from a closing port; the
        // tick also checks IsOpen.
        _serialTimer?.Stop();
        _serialTimer = null;

        try
        {
            if (_serial?.IsOpen == true)
            {
                _serial.Close();
            }
        }
        catch { /* ignore close errors */ }

        _serial = null;
        SetSerialButtons();
    }

    private void OnSerialTimerTick(object? sender, EventArgs e) =>
        Global.SafeNoTrace(GetType().Name, async () =>
        {
            if (_serial == null || !_serial.IsOpen)
            {
                return;
            }

            // ReadExisting returns whatever text is buffered, so a line can arrive split across
            // two ticks and is appended as it comes.
            string data = _serial.ReadExisting();

            if (!string.IsNullOrEmpty(data))
            {
                AppendSerial(data);
            }
        });

    private void OnSerialSend(object? sender, EventArgs e) =>
        Global.Safe(GetType().Name, async () =>
        {
            if (!_serialConnected)
            {
                return;
            }

            var text = serialEntry.Text ?? "";
            // Each send is terminated with a single "\n" only.
            _serial?.Write(text + "\n");
            AppendSerial($"> TX: {text}\n");
            serialEntry.Text = "";
        });

    private void SetSerialButtons()
    {
        serialConnectButton.IsEnabled = !_serialConnected;
        serialDisconnectButton.IsEnabled = _serialConnected;
        serialSendButton.IsEnabled = _serialConnected;
    }

    // ===================================================================
    // BLE / XBee tab
    // ===================================================================

    private void OnScanClicked(object? sender, EventArgs e) =>
        Global.Safe(GetType().Name, async () =>
        {
            // Clears old results and the selection so Connect stays disabled until a new device is
            // picked.
            _devices.Clear();
            _selectedDevice = null;
            scanButton.IsEnabled = false;
            stopScanButton.IsEnabled = true;
            await _xbee.StartScanAsync();
            // Buttons are restored only after StartScanAsync completes.
            stopScanButton.IsEnabled = false;
            scanButton.IsEnabled = true;
            UpdateBleButtons();
        });

    private void OnStopScanClicked(object? sender, EventArgs e) =>
        Global.Safe(GetType().Name, async () =>
        {
            await _xbee.StopScanAsync();
        });

    private void OnXBeeDeviceDiscovered(object? sender, IDevice device) =>
        Global.Safe(GetType().Name, async () =>
        {
            var name = string.IsNullOrWhiteSpace(device.Name) ? "(unnamed)" : device.Name;
            _devices.Add(new BleDeviceItem(device, $"{name}  [{device.Id}]"));
        });

    private void OnBleDeviceSelected(object? sender, SelectionChangedEventArgs e) =>
        Global.Safe(GetType().Name, async () =>
        {
            // An empty selection yields null, which disables Connect in UpdateBleButtons.
            _selectedDevice = (e.CurrentSelection.FirstOrDefault() as BleDeviceItem)?.Device;
            UpdateBleButtons();
        });

    private void OnBleConnectClicked(object? sender, EventArgs e) =>
        Global.Safe(GetType().Name, async () =>
        {
            if (_selectedDevice == null)
            {
                await DisplayAlertAsync("XBee BLE", "Select a device from the list first.", "OK");
                return;
            }

            // An empty entry passes "" as the password rather than null.
            await _xbee.ConnectAsync(_selectedDevice, passwordEntry.Text ?? "");
        });

    private void OnBleDisconnectClicked(object? sender, EventArgs e) =>
        Global.Safe(GetType().Name, async () =>
        {
            await _xbee.DisconnectAsync();
        });

    private void OnBleSend(object? sender, EventArgs e) =>
        Global.Safe(GetType().Name, async () =>
        {
            if (!_xbee.IsReady)
            {
                return;
            }

            // Trimmed so that an input of only spaces is ignored, and the AT split below always
            // gets at least one part.
            string input = (bleEntry.Text ?? "").Trim();

            if (input.Length == 0)
            {
                return;
            }

            int mode = sendModePicker.SelectedIndex;
            byte[] frameData;

            switch (mode)
            {
                case 1: // Text → Serial
                    // The interface argument is 0 for the Serial mode here and 2 for the
                    // MicroPython mode below, matching the picker labels.
                    frameData = XBeeApiFrame.BuildUserDataRelayData(NextFrameId(), 0, System.Text.Encoding.UTF8.GetBytes(input));
                    break;
                case 2: // Text → MicroPython
                    frameData = XBeeApiFrame.BuildUserDataRelayData(NextFrameId(), 2, System.Text.Encoding.UTF8.GetBytes(input));
                    break;
                case 3: // Raw hex
                    // Raw hex is sent exactly as parsed, with no frame id assigned by this page.
                    if (!XBeeApiFrame.TryParseHex(input, out frameData))
                    {
                        AppendBle("> Invalid hex.\n");
                        return;
                    }
                    break;
                default: // AT command (2-letter, hex parameter optional)
                    // Splits into at most two parts, so "ID 3332" gives "ID" and "3332", and
                    // anything after the first space is treated as one hex parameter.
                    string[] parts = input.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);

                    if (parts[0].Length != 2)
                    {
                        AppendBle("> AT command must be 2 letters (optionally followed by a hex parameter).\n");
                        return;
                    }

                    byte[] param = Array.Empty<byte>();

                    if (parts.Length > 1 && !XBeeApiFrame.TryParseHex(parts[1], out param))
                    {
                        AppendBle("> Invalid hex parameter.\n");
                        return;
                    }

                    // Upper-cased, so "id" is sent as "ID".
                    frameData = XBeeApiFrame.BuildLocalAtCommandData(NextFrameId(), parts[0].ToUpperInvariant(), param);
                    break;
            }

            await _xbee.SendFrameAsync(frameData);

            // SelectedIndex is read again after the await; mode 3 and the AT mode both log the
            // plain hex form.
            switch (sendModePicker.SelectedIndex)
            {
                case 1:
                    AppendBle($"> TX text → Serial: \"{input}\"  [frame data {XBeeApiFrame.ToHex(frameData)}]\n");
                    break;
                case 2:
                    AppendBle($"> TX text → MicroPython: \"{input}\"  [frame data {XBeeApiFrame.ToHex(frameData)}]\n");
                    break;
                default:
                    AppendBle($"> TX: {XBeeApiFrame.ToHex(frameData)}\n");
                    break;
            }

            bleEntry.Text = "";
        });

    private byte NextFrameId()
    {
        // A byte wraps from 255 to 0, so ids run 2…255, then 1, 2 and so on, never 0.
        _frameId++;

        if (_frameId == 0)
        {
            _frameId = 1;
        }

        return _frameId;
    }

    private void OnXBeeStateChanged(object? sender, XBeeBLE.ConnectionState state) =>
        Global.Safe(GetType().Name, async () =>
        {
            bleStatus.Text = $"Status: {state}";
            UpdateBleButtons();
        });

    private void OnXBeeFrameReceived(object? sender, XBeeFrame frame) =>
        Global.Safe(GetType().Name, async () =>
        {
            // Frames are tried as an AT response first, then as relayed user data; anything else
            // is dumped raw with its checksum result.
            if (XBeeApiFrame.TryParseAtResponse(frame, out _, out string at, out byte status, out byte[] value))
            {
                AppendBle($"< RX AT {at} status=0x{status:X2} value={XBeeApiFrame.ToHex(value)} {AsciiOf(value)}\n");
                return;
            }

            // Display received Serial data, potentially MicroPython
            if (XBeeApiFrame.TryParseUserDataRelayOutput(frame, out byte iface, out byte[] payload))
            {
                AppendBle($"< RX text ← {XBeeApiFrame.InterfaceName(iface)}: \"{System.Text.Encoding.UTF8.GetString(payload)}\"\n");
                return;
            }

            AppendBle($"< RX type=0x{frame.FrameType:X2} data={XBeeApiFrame.ToHex(frame.Data)}{(frame.ChecksumValid ? "" : " [BAD CHECKSUM]")}\n");
        });

    private void OnXBeeLog(object? sender, string message) =>
        Global.Safe(GetType().Name, async () =>
        {
            AppendBle($"> {message}\n");
        });

    private void UpdateBleButtons()
    {
        var state = _xbee.State;
        // Connected counts as busy, so in it and in the in-progress states Connect is off and
        // Disconnect is on.
        bool busy = state == XBeeBLE.ConnectionState.Connecting
                 || state == XBeeBLE.ConnectionState.Unlocking
                 || state == XBeeBLE.ConnectionState.LoadingCandidates
                 || state == XBeeBLE.ConnectionState.Connected;

        // Scanning also blocks Connect even though it is not in the busy set.
        bleConnectButton.IsEnabled = _selectedDevice != null && !busy && state != XBeeBLE.ConnectionState.Scanning;
        bleDisconnectButton.IsEnabled = busy;
        // Send follows _xbee.IsReady, not the busy flag, so it can stay off while Connected.
        bleSendButton.IsEnabled = _xbee.IsReady;
    }

    private static string AsciiOf(byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            return "";
        }

        // Only printable ASCII from 0x20 to 0x7E is shown, so bytes 41 42 display as "AB", and a
        // single control byte suppresses the text.
        if (!bytes.All(b => b >= 0x20 && b < 0x7F))
        {
            return "";
        }

        return "\"" + System.Text.Encoding.ASCII.GetString(bytes) + "\"";
    }

    // ===================================================================
    // Shared output helpers
    // ===================================================================

    private void AppendSerial(string text) =>
        Dispatcher.Dispatch(() =>
        {
            serialOutput.Text += text;
            ScrollToEnd(serialOutput);
        });

    private void AppendBle(string text) =>
        Dispatcher.Dispatch(() =>
        {
            bleOutput.Text += text;
            ScrollToEnd(bleOutput);
        });

    private static void ScrollToEnd(Editor editor)
    {
        // The cursor is moved to the end only when the user has no text selected, so a selection
        // made to copy output is not disturbed.
        if (editor.SelectionLength == 0)
        {
            editor.CursorPosition = editor.Text?.Length ?? 0;
        }
    }
}
