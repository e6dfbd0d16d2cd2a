/*
 * Provides a serial terminal page that lists /dev/cu.* devices and opens the selected one at a
 * chosen baud rate through MacSerialPort, retrying on failure. While connected, a thread-pool loop
 * reads bytes and appends them to the on-screen log. Every append is dispatched to the UI thread.
 * Disconnecting, or closing the page, cancels that loop, closes the port and waits for the loop to
 * finish. Closing also completes a static TaskCompletionSource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace PelriVan;

public partial class TestPage : ContentPage
{
    /// <summary>
    /// Closing the page completes this with true, which resumes whatever awaits it. TrySetResult
    /// makes repeat completions harmless.
    /// </summary>
    public static TaskCompletionSource<bool> ResultCompletionSource { get; set; } = new();

    private readonly MacSerialPort _serialPort;
    private bool _isConnected = false;

    private List<string> _availablePorts = new();
    private Task _readTask = Task.CompletedTask;
    private CancellationTokenSource _readCts = new CancellationTokenSource();

    public TestPage()
    {
        InitializeComponent();

        _serialPort = new MacSerialPort();

        LoadSerialPorts();

        baudPicker.ItemsSource = new List<uint>
        {
            9600,
            19200,
            38400,
            57600,
            115200
        };

        // The literal must be uint to equal the boxed uint items. An int 38400 would not match,
        // and nothing would be selected.
        baudPicker.SelectedItem = 38400u;

        terminalOutput.Text = "> Ready\n";
        Global.GoBackCallBack = Close;
    }

    private void Close()
    {
        // The picker is still showing 38400 baud, but the port is disconnected before leaving,
        // which stops the read loop and closes the device.
        Global.Safe(GetType().Name, async () =>
        {
            ResultCompletionSource?.TrySetResult(true);
            if (_isConnected)
                OnDisconnectClicked(this, EventArgs.Empty);
            await Shell.Current.GoToAsync("..");
        }, nameof(Close));
    }

    private void LoadSerialPorts()
    {
        _availablePorts = Directory.GetFiles("/dev", "cu.*").ToList();
        portPicker.ItemsSource = _availablePorts;
        // With no devices, index -1 leaves SelectedItem null, and the connect handler then refuses
        // to start.
        portPicker.SelectedIndex = _availablePorts.Count > 0 ? 0 : -1;
    }

    private void SetConnectionState()
    {
        connectButton.IsEnabled = !_isConnected;
        disconnectButton.IsEnabled = _isConnected;
        sendButton.IsEnabled = _isConnected;
    }

    private void OnRefreshPortsClicked(object sender, EventArgs e)
    {
        LoadSerialPorts();
        AppendTerminalText("> Ports refreshed\n");
    }

    private async void OnConnectClicked(object sender, EventArgs e)
    {
        if (portPicker.SelectedItem == null)
        {
            await DisplayAlertAsync("Error", "Select a serial port first", "OK");
            return;
        }

        string portPath = portPicker.SelectedItem?.ToString() ?? string.Empty;
        // If no baud is selected, or the item is not a uint, the connection falls back to 38400.
        uint baudRate = baudPicker.SelectedItem is uint baud ? baud : 38400u;
        AppendTerminalText($"> Attempting to connect to {portPath} @ {baudRate} baud\n");

        // ---------------- RETRY LOOP ----------------
        const int maxAttempts = 10;
        const int delayMs = 1000;
        Exception? lastEx = null;
        // The loop makes up to 10 attempts 1000 ms apart, so a missing device fails after about 10
        // seconds. portPath was captured before the loop, so refreshing the port list on each
        // failure doesn't change which path is retried.
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                _serialPort.Open(portPath, baudRate);
                _isConnected = true;
                SetConnectionState();

                AppendTerminalText($"> Connected to {portPath} @ {baudRate} baud\n");

                // Start background read loop
                _readCts = new CancellationTokenSource();
                _readTask = Task.Run(() => ReadLoop(_readCts.Token));

                return;
            }
            catch (Exception ex)
            {
                lastEx = ex;
                AppendTerminalText($"> Open attempt {attempt}/{maxAttempts} failed: {ex.Message}\n");
                await Task.Delay(delayMs);
                LoadSerialPorts();
            }
        }

        // If we reach here, all attempts failed
        SetConnectionState();
        await DisplayAlertAsync("Connection Failed", lastEx?.Message ?? "Unknown error", "OK");
    }

    private async void OnDisconnectClicked(object sender, EventArgs e)
    {
        // The flag is cleared first so that OnSendCommand stops writing. Cancelling before Close
        // lets the read loop observe cancellation, and awaiting _readTask ensures the loop has
        // ended before the buttons are re-enabled.
        _isConnected = false;

        _readCts.Cancel();
        _serialPort.Close();
        await _readTask;

        SetConnectionState();
        AppendTerminalText("> Disconnected\n");
    }

    private void OnSendCommand(object sender, EventArgs e)
    {
        if (!_isConnected)
        {
            return;
        }

        // A newline is appended because the device receives each command as one line of UTF-8.
        string text = commandEntry.Text + "\n";
        try
        {
            _serialPort.Write(Encoding.UTF8.GetBytes(text));
        }
        catch (Exception ex)
        {
            AppendTerminalText($"> Write failed: {ex.Message}\n");
            return;
        }

        AppendTerminalText("> TX: " + text);
        commandEntry.Text = string.Empty;
    }
    #region SERIAL READ LOOP
    private void ReadLoop(CancellationToken ct)
    {
        AppendTerminalText("> ReadLoop started\n");
        byte[] buffer = new byte[1024];

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A result of 0 means nothing arrived, so the loop polls again until cancelled. A
                // negative result ends the loop.
                int read = _serialPort.Read(buffer, buffer.Length);
                if (read > 0)
                {
                    string incoming = Encoding.UTF8.GetString(buffer, 0, read);
                    AppendTerminalText(incoming);
                }
                else if (read < 0)
                {
                    AppendTerminalText($"> Read returned {read}\n");
                    break;
                }
            }
            catch (Exception ex)
            {
                AppendTerminalText($"> ReadLoop exception: {ex.GetType().Name}: {ex.Message}\n");
                break;
            }
        }

        AppendTerminalText($"> ReadLoop exited (cancelled={ct.IsCancellationRequested})\n");
    }

    #endregion
    #region UI APPEND
    private void AppendTerminalText(string text)
    {
        // ReadLoop runs off the UI thread, so the label update and scroll are dispatched. The
        // scroll targets the label's full height to keep the newest text visible.
        Dispatcher.Dispatch(() =>
        {
            terminalOutput.Text += text;
            scrollView.ScrollToAsync(0, terminalOutput.Height, true);
        });
    }
    #endregion
}
