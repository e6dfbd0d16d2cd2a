/*
 * Lets the user pick a serial number from 30000 to 90000 and a serial port for one scanner slot,
 * then close with the result. The constructor fills the serial entry and builds the port picker
 * from the ports the system reports, leaving out ports used by other SerialScanner entries in
 * Global.Scanners. Edits to the serial or port re-evaluate whether OK is enabled, and opening the
 * picker rebuilds the list while keeping the current port selected. OK, or F6, Y or Enter, stores
 * Serial and PortName and sets Accepted before closing, while Cancel or Q closes with Accepted
 * left false. The key handler is attached when the popup opens and detached when it closes, and
 * _closing keeps CloseAsync from being called twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Plugin.Maui.KeyListener;

namespace PelriVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddEditSerialScannerPopup : CommunityToolkit.Maui.Views.Popup
    {
        /// <summary>
        /// Accepted becomes true only after OK passes validation, so callers should read Serial and
        /// PortName only when it is true.
        /// </summary>
        public bool  Accepted  { get; private set; } = false;
        public uint  Serial    { get; private set; }
        public string PortName { get; private set; } = "";

        private readonly List<Port> _ports = new();
        /// <summary>
        /// The slot being edited in Global.Scanners; the port it already uses stays listed so an
        /// edit can keep it.
        /// </summary>
        private readonly int _scannerIdx;
        /// <summary>
        /// Set by the first close request so that a later OK or Cancel, such as a second key press,
        /// does not call CloseAsync again.
        /// </summary>
        private bool _closing;

        private readonly KeyboardBehavior keyboardBehavior = new KeyboardBehavior();

        public AddEditSerialScannerPopup(string title, int scannerIdx, long initialSerial = 30000, string initialPort = "")
        {
            _scannerIdx    = scannerIdx;
            InitializeComponent();

            lblTitle.Text      = title;
            // initialSerial is a long, so a value outside the uint range or outside 30000 to 90000
            // still appears in the entry, but OK stays disabled.
            entrySerial.Text   = initialSerial.ToString();

            LoadPorts(initialPort);
        }

        private void Popup_Opened(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // Unsubscribing before subscribing keeps a single KeyUp subscription if the popup
                // opens again with the same behavior instance.
                keyboardBehavior.KeyUp -= OnKeyUp;
                keyboardBehavior.KeyUp += OnKeyUp;
                Behaviors.Add(keyboardBehavior);
              });
        }

        private void Popup_Closed(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                keyboardBehavior.KeyUp -= OnKeyUp;
                Behaviors.Remove(keyboardBehavior);
              });
        }

        private void OnKeyUp(object? sender, KeyPressedEventArgs args)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (!Global.IsTopmostPopup(this))
                    return;

                // Both key checks run, but a key can match at most one of them.
                if (args.Key == KeyboardKeys.F6 || args.Key == KeyboardKeys.Y || args.Key == KeyboardKeys.Enter)
                {
                    args.Handled = true;
                    OnOkClicked(sender, EventArgs.Empty);
                }
                if (args.Key == KeyboardKeys.Q)
                {
                    args.Handled = true;
                    OnCancelClicked(sender, EventArgs.Empty);
                }
              });
        }

        private void LoadPorts(string selectPortName = "")
        {
            Global.Safe(GetType().Name, async () =>
            {
                _ports.Clear();

                // The stream is created only to enumerate port descriptions and is disposed when
                // the lambda ends.
                using var stream = new RJCP.IO.Ports.SerialPortStream();
                var descriptions = stream.GetPortDescriptions();
                foreach (var pd in descriptions)
                    _ports.Add(new Port(pd.Port, pd.Description));

                _ports.Sort();

                pickerPort.Items.Clear();
                foreach (var p in _ports)
                {
                    bool inUse = false;
                    for (int i = 0; i < Global.Scanners.Count; i++)
                    {
                        if (i == _scannerIdx) continue;
                        // Only SerialScanner entries count, and the edited slot is skipped, so
                        // with slot 0 on COM3 and slot 1 on COM4, editing slot 0 lists COM3 but
                        // not COM4.
                        if (Global.Scanners[i] is SerialScanner ss && ss.PortName == p.Name)
                        { inUse = true; break; }
                    }
                    if (!inUse)
                        pickerPort.Items.Add($"{p.Description} ({p.Name})");
                }

                if (selectPortName != "")
                {
                    int sel = -1;
                    // Matching the name plus ")" ties "COM1" to "(COM1)" and not to "(COM10)". If
                    // several items match, the last one is selected.
                    for (int i = 0; i < pickerPort.Items.Count; i++)
                        if (pickerPort.Items[i].Contains(selectPortName + ")"))
                            sel = i;

                    if (sel >= 0) pickerPort.SelectedIndex = sel;
                }

                UpdateOK();
              });
        }

        private string GetSelectedPortName()
        {
            if (pickerPort.SelectedIndex < 0) return "";
            var desc = pickerPort.Items[pickerPort.SelectedIndex];
            // Maps the shown "Description (Name)" text back to its port name. If no entry matches,
            // the whole shown text is returned.
            return _ports.FirstOrDefault(p => $"{p.Description} ({p.Name})" == desc)?.Name ?? desc;
        }

        private void UpdateOK()
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (!uint.TryParse(entrySerial.Text, out uint s))
                { btnOK.IsEnabled = false; return; }

                // Both limits are inclusive, so 30000 and 90000 pass and 29999 fails. Text that
                // does not parse as a uint, such as "-5" or an empty entry, disables OK.
                btnOK.IsEnabled = s >= 30000 && s <= 90000
                    && pickerPort.SelectedIndex >= 0;
              });
        }

        private void OnSerialChanged(object? sender, TextChangedEventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                UpdateOK();
              });
        }

        private void OnPortChanged(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                UpdateOK();
              });
        }

        private void OnDeviceManagerClicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                Setup.RunProcess("devmgmt.msc");
              });
        }

        private void OnDevicesAndPrintersClicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                Setup.RunProcess("shell:::{A8A91A66-3A7D-4424-8D24-04E180695C7A}");
              });
        }

        private void OnOkClicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (!uint.TryParse(entrySerial.Text, out uint s) || s < 30000 || s > 90000) return;
                // Keyboard shortcuts reach this handler even while OK is disabled, so the serial
                // range and a missing port are checked again here.
                if ((pickerPort.SelectedItem?.ToString() ?? "") == "") return;

                Serial   = s;
                PortName = GetSelectedPortName();
                Accepted = true;
                if (!_closing)
                {
                    _closing = true;
                    await CloseAsync();
                }
              });
        }

        private async void OnCancelClicked(object? sender, EventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                if (!_closing)
                {
                    _closing = true;
                    await CloseAsync();
                }
              });
        }

        private void pickerPort_Opened(object? sender, PickerOpenedEventArgs e)
        {
            Global.Safe(GetType().Name, async () =>
            {
                // Enumerates the ports again each time the picker opens, so newly attached ports
                // and ports freed by other slots appear, and the current port stays selected.
                LoadPorts(GetSelectedPortName());
              });
        }
    }
}
