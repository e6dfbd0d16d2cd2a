/*
 * Provides a Bluetooth LE serial-terminal page that scans for nearby devices, connects to the one
 * picked in portPicker, finds a fixed GATT service and two of its characteristics, and then sends
 * typed text and shows incoming notifications. Adapter events and button handlers share the
 * connection fields, and SetConnectionState turns those fields into button enablement. The
 * picker's item positions mirror _foundDevices, so the selected index is used directly as a list
 * index when connecting. All terminal output goes through AppendTerminalText, which moves the
 * update onto the UI thread. A device name can be stored as a setting and is reselected after the
 * next scan.
 */
using Microsoft.Maui.Controls;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
namespace PelriVan;

public partial class TestPage2 : ContentPage
{
    /// <summary>
    /// Used only to pick the matching service out of the services found on the connected device.
    /// </summary>
    private static readonly Guid TuartServiceUuid =
        new("49535343-FE7D-4AE5-8FA9-9FAFD205E455");

    /// <summary>
    /// Looked up in the service's characteristics and kept as the characteristic that OnSendCommand
    /// writes to.
    /// </summary>
    private static readonly Guid TuartRxUuid =
        new("49535343-8841-43F4-A8D4-ECBE34729BB3");

    /// <summary>
    /// Looked up in the service's characteristics and kept as the characteristic whose
    /// notifications feed the terminal.
    /// </summary>
    private static readonly Guid TuartTxUuid =
        new("49535343-1E4D-4BD9-BA61-23C647249616");

    private readonly IBluetoothLE _ble;
    private readonly IAdapter _adapter;

    /// <summary>
    /// Holds each discovered device once, in discovery order; that order is the picker's item
    /// order.
    /// </summary>
    private readonly List<IDevice> _foundDevices = new();

    private IDevice _connectedDevice;
    private ICharacteristic _writeCharacteristic;
    private ICharacteristic _notifyCharacteristic;

    private bool _isConnected;

    /// <summary>
    /// Static, so it is shared by every instance of the page; Close completes it with true.
    /// </summary>
    public static TaskCompletionSource<bool> ResultCompletionSource { get; set; }
        = new TaskCompletionSource<bool>();

    public TestPage2()
    {
        InitializeComponent();

        _ble = CrossBluetoothLE.Current;
        _adapter = CrossBluetoothLE.Current.Adapter;

        // The timeout is in milliseconds, so each scan started by OnRefreshPortsClicked ends after
        // five seconds.
        _adapter.ScanTimeout = 5000;

        _adapter.DeviceDiscovered += OnDeviceDiscovered;
        _adapter.DeviceConnected += OnDeviceConnected;
        _adapter.DeviceDisconnected += OnDeviceDisconnected;
        // A lost connection runs the same reset as a normal disconnect.
        _adapter.DeviceConnectionLost += OnDeviceDisconnected;

        terminalOutput.Text = "> Ready\n";

        // Close is registered as the global back action for while this page is showing.
        Global.GoBackCallBack = Close;

        SetConnectionState();
    }

    private void Close()
    {
        Global.Safe(this.GetType().Name,
        async() =>
        {
            // TrySetResult is used so a second Close on an already completed source does not
            // throw.
            ResultCompletionSource?.TrySetResult(true);

            await Shell.Current.GoToAsync("..");
        }, "Close");
    }

    private void OnDeviceDiscovered(
        object sender,
        DeviceEventArgs e)
    {
        // Advertisements can be reported more than once per device, so the Id check keeps the list
        // and picker free of duplicates.
        if (_foundDevices.Any(d => d.Id == e.Device.Id))
            return;

        _foundDevices.Add(e.Device);

        Dispatcher.Dispatch(() =>
        {
            // Clearing ItemsSource first makes the picker rebuild from the new list.
            portPicker.ItemsSource = null;

            // Select keeps list order, so picker index i is _foundDevices[i]. A device with a
            // blank name is shown by its Id.
            portPicker.ItemsSource = _foundDevices
                .Select(d =>
                    string.IsNullOrWhiteSpace(d.Name)
                        ? d.Id.ToString()
                        : d.Name)
                .ToList();
        });
    }

    private void OnDeviceConnected(
        object sender,
        DeviceEventArgs e)
    {
        _isConnected = true;

        Dispatcher.Dispatch(SetConnectionState);
    }

    private void OnDeviceDisconnected(
        object sender,
        DeviceEventArgs e)
    {
        _isConnected = false;
        _connectedDevice = null;
        _writeCharacteristic = null;
        _notifyCharacteristic = null;

        Dispatcher.Dispatch(() =>
        {
            SetConnectionState();
            AppendTerminalText("> Disconnected\n");
        });
    }

    private void SetConnectionState()
    {
        connectButton.IsEnabled = !_isConnected;
        disconnectButton.IsEnabled = _isConnected;
        sendButton.IsEnabled = _isConnected;
        saveDeviceButton.IsEnabled = _isConnected;
    }

    private async void OnRefreshPortsClicked(
        object sender,
        EventArgs e)
    {
        if (_ble.State != BluetoothState.On)
        {
            AppendTerminalText("> Bluetooth is off or unavailable\n");
            return;
        }

        // Starting from an empty list makes each scan show only the devices found in that scan.
        _foundDevices.Clear();

        portPicker.ItemsSource = null;

        AppendTerminalText("> Scanning for BLE devices...\n");

        try
        {
            // Completes when the scan timeout ends; OnDeviceDiscovered fills _foundDevices while
            // it runs.
            await _adapter.StartScanningForDevicesAsync();

            AppendTerminalText(
                $"> Scan complete. Found {_foundDevices.Count} device(s)\n");

            var saved = DBHelper.DBSQLite.GetSetting(
                "RN4678DeviceName", "");

            if (!string.IsNullOrEmpty(saved))
            {
                // Matches on the exact saved name, so devices with the same name resolve to the
                // first one found. An empty saved value skips the lookup.
                int idx = _foundDevices.FindIndex(d => d.Name == saved);

                if (idx >= 0)
                {
                    Dispatcher.Dispatch(() =>
                    {
                        portPicker.SelectedIndex = idx;
                    });
                }
            }
        }
        catch (Exception ex)
        {
            AppendTerminalText("> Scan error: " + ex.Message + "\n");
        }
    }

    private async void OnConnectClicked(
        object sender,
        EventArgs e)
    {
        // Rejects the -1 of no selection and any index beyond the list.
        if (portPicker.SelectedIndex < 0 ||
            portPicker.SelectedIndex >= _foundDevices.Count)
        {
            await DisplayAlertAsync(
                "Error",
                "Select a BLE device first",
                "OK");

            return;
        }

        var device = _foundDevices[portPicker.SelectedIndex];

        AppendTerminalText(
            "> Connecting to " +
            (device.Name ?? device.Id.ToString()) +
            "...\n");

        try
        {
            await _adapter.ConnectToDeviceAsync(device);

            _connectedDevice = device;

            AppendTerminalText(
                "> Discovering GATT services...\n");

            var services =
                await device.GetServicesAsync();

            var tuartService =
                services.FirstOrDefault(s =>
                    s.Id == TuartServiceUuid);

            // Without the service, the method returns before the characteristics are set.
            // _writeCharacteristic stays null, so OnSendCommand does nothing.
            if (tuartService == null)
            {
                AppendTerminalText(
                    "> RN4678 Transparent UART service not found. Available services:\n");

                foreach (var svc in services)
                {
                    AppendTerminalText(
                        $"  {svc.Id}\n");
                }

                return;
            }

            var characteristics =
                await tuartService
                    .GetCharacteristicsAsync();

            _writeCharacteristic =
                characteristics.FirstOrDefault(c =>
                    c.Id == TuartRxUuid);

            _notifyCharacteristic =
                characteristics.FirstOrDefault(c =>
                    c.Id == TuartTxUuid);

            // A missing notify characteristic still allows a connection that can only send.
            if (_notifyCharacteristic != null)
            {
                // The handler is attached before updates start, so no notification arriving right
                // after StartUpdatesAsync is missed.
                _notifyCharacteristic.ValueUpdated
                    += OnNotifyValueUpdated;

                await _notifyCharacteristic
                    .StartUpdatesAsync();

                AppendTerminalText(
                    "> Subscribed to notifications\n");
            }

            _isConnected = true;

            SetConnectionState();

            AppendTerminalText(
                "> Connected to " +
                device.Name +
                "\n");
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync(
                "Connection Failed",
                ex.Message,
                "OK");

            AppendTerminalText(
                "> Connection error: " +
                ex.Message +
                "\n");
        }
    }

    private async void OnDisconnectClicked(
        object sender,
        EventArgs e)
    {
        // Notifications are stopped before the device is disconnected. Each step swallows its own
        // exception, so teardown always reaches the field reset below.
        if (_notifyCharacteristic != null)
        {
            _notifyCharacteristic.ValueUpdated
                -= OnNotifyValueUpdated;

            try
            {
                await _notifyCharacteristic
                    .StopUpdatesAsync();
            }
            catch
            {
            }
        }

        if (_connectedDevice != null)
        {
            try
            {
                await _adapter
                    .DisconnectDeviceAsync(
                        _connectedDevice);
            }
            catch
            {
            }
        }

        // Repeats the reset done by OnDeviceDisconnected, so the state is cleared even if the
        // adapter raises no event.
        _isConnected = false;
        _connectedDevice = null;
        _writeCharacteristic = null;
        _notifyCharacteristic = null;

        SetConnectionState();

        AppendTerminalText("> Disconnected\n");
    }

    private void OnNotifyValueUpdated(
        object sender,
        CharacteristicUpdatedEventArgs e)
    {
        // Each notification's bytes are decoded as UTF-8 and appended with no newline added. Line
        // breaks come only from the received data.
        string text =
            Encoding.UTF8.GetString(
                e.Characteristic.Value);

        AppendTerminalText("< RX: " + text);
    }

    private void OnSaveDeviceClicked(
        object sender,
        EventArgs e)
    {
        if (_connectedDevice == null)
            return;

        // A device with no name is stored as an empty string, which OnRefreshPortsClicked treats
        // as no saved device.
        DBHelper.DBSQLite.SetSetting(
            "RN4678DeviceName",
            _connectedDevice.Name ?? "");

        AppendTerminalText(
            "> Saved device: " +
            _connectedDevice.Name +
            "\n");
    }

    private async void OnSendCommand(
        object sender,
        EventArgs e)
    {
        if (!_isConnected ||
            _writeCharacteristic == null)
            return;

        string command = commandEntry.Text;

        // Empty input sends nothing. Text is written as raw UTF-8 with no terminator appended.
        if (string.IsNullOrEmpty(command))
            return;

        try
        {
            await _writeCharacteristic
                .WriteAsync(
                    Encoding.UTF8.GetBytes(command));

            AppendTerminalText(
                "> TX: " + command + "\n");

            // The entry is cleared only after a successful write, so a failed command stays there
            // to be retried.
            commandEntry.Text = string.Empty;
        }
        catch (Exception ex)
        {
            AppendTerminalText(
                "> TX error: " +
                ex.Message +
                "\n");
        }
    }

    private void AppendTerminalText(string text)
    {
        // Called from BLE callbacks as well as UI handlers, so every update is moved onto the UI
        // thread.
        Dispatcher.Dispatch(() =>
        {
            terminalOutput.Text += text;

            // Scrolling to the label's height keeps the newest output in view. The returned task
            // is not awaited.
            scrollView.ScrollToAsync(
                0,
                terminalOutput.Height,
                true);
        });
    }
}
