/*
 * Lets the user adjust one scanner's calibration (scale factors sf[0] and sf[2], offsets os[0..2])
 * through five text entries, buttons or arrow keys. The constructor loads the scanner's current
 * values into the entries. Entry changes are read back through clamping properties and, when an
 * update callback was given, copied into Global.Scanners. UpdateSetting invokes the callback and
 * shows the net left/right and warm/cool deviation from the scanner's base values. Step handlers
 * set waitUpdate so per-entry changes skip relabelling and one UpdateSetting runs at the end;
 * Accepted is set only by OK.
 */
using CommunityToolkit.Maui.Views;
using Plugin.Maui.KeyListener;

namespace PelriVan;

public partial class AdjustCalibrationPopup : Popup
{
    /// <summary>
    /// Index into Global.Scanners for every read and write; the base values come from the same
    /// scanner's basesf and baseos.
    /// </summary>
    private readonly int scannerIdx;
    /// <summary>
    /// When null, entry edits are not copied into the scanner and are visible only through the
    /// entries and properties.
    /// </summary>
    private readonly Action? updateCallback;
    /// <summary>
    /// Keeps CloseAsync from being called twice, for example when Enter is pressed and a button is
    /// clicked before the popup is gone.
    /// </summary>
    private bool _closing = false;

    public bool Accepted { get; private set; }

    /// <summary>
    /// While true, OnNudChanged ignores entry changes entirely; it is used when several entries are
    /// loaded at once.
    /// </summary>
    private bool SuppressChanges = false;
    /// <summary>
    /// True while a step handler changes entries, so OnNudChanged does not relabel after each one;
    /// UpdateSetting clears it.
    /// </summary>
    private bool waitUpdate = true;

    private readonly KeyboardBehavior keyboardBehavior = new KeyboardBehavior();

    public AdjustCalibrationPopup(string caption, int scannerIndex, Action? updateCallback = null)
    {
        InitializeComponent();
        scannerIdx = scannerIndex;
        this.updateCallback = updateCallback;

        lblTitle.Text = caption;

        // Without suppression, loading the first entry could write back to the scanner while the
        // other entries are still empty and read as their clamped minimums.
        SuppressChanges = true;

        SetEntry(entrySF0, Global.Scanners[scannerIdx].sf[0]);
        SetEntry(entrySF2, Global.Scanners[scannerIdx].sf[2]);
        SetEntry(entryOS0, Global.Scanners[scannerIdx].os[0]);
        SetEntry(entryOS1, Global.Scanners[scannerIdx].os[1]);
        SetEntry(entryOS2, Global.Scanners[scannerIdx].os[2]);

        SuppressChanges = false;

        UpdateSetting();
    }

    private void Popup_Opened(object sender, EventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Removing first keeps a repeated open from subscribing OnKeyUp twice.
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
            // Keys are handled only while this popup is topmost, so a popup opened over it
            // receives its own keys.
            if (Global.IsTopmostPopup(this) == false)
                return;

            switch (args.Key)
            {
                case KeyboardKeys.Left:
                    OnLeftClicked(sender!, EventArgs.Empty);
                    break;
                case KeyboardKeys.Right:
                    OnRightClicked(sender!, EventArgs.Empty);
                    break;
                case KeyboardKeys.Up:
                    OnWarmClicked(sender!, EventArgs.Empty);
                    break;
                case KeyboardKeys.Down:
                    OnCoolerClicked(sender!, EventArgs.Empty);
                    break;
                case KeyboardKeys.R:
                    OnResetClicked(sender!, EventArgs.Empty);
                    break;
                case KeyboardKeys.A:
                    OnAdvancedClicked(sender!, EventArgs.Empty);
                    break;
                // F4, Y and Enter all accept.
                case KeyboardKeys.F4:
                case KeyboardKeys.Y:
                case KeyboardKeys.Enter:
                    OnOkClicked(sender!, EventArgs.Empty);
                    break;
                case KeyboardKeys.Escape:
                    OnCancelClicked(sender!, EventArgs.Empty);
                    break;
            }
        });
    }


    private static void SetEntry(Entry e, int val) => Global.Safe("AdjustCalibration", async () => e.Text = val.ToString());
    /// <summary>
    /// Unparsable text reads as min, and out-of-range text is clamped: for SF, "2500" reads 2000
    /// and "abc" reads 500.
    /// </summary>
    private static int GetEntry(Entry e, int min, int max) => int.TryParse(e.Text, out int val) ? Math.Max(Math.Min(val, max), min) : min;

    /// <summary>
    /// The setters clamp as well, so a step handler cannot push an entry past its range.
    /// </summary>
    public int SF0 { get => GetEntry(entrySF0, 500, 2000); set => SetEntry(entrySF0, Math.Max(Math.Min(value, 2000), 500)); }
    public int SF2 { get => GetEntry(entrySF2, 500, 2000); set => SetEntry(entrySF2, Math.Max(Math.Min(value, 2000), 500)); }
    public int OS0 { get => GetEntry(entryOS0, -500, 500); set => SetEntry(entryOS0, Math.Max(Math.Min(value, 500), -500)); }
    public int OS1 { get => GetEntry(entryOS1, -500, 500); set => SetEntry(entryOS1, Math.Max(Math.Min(value, 500), -500)); }
    public int OS2 { get => GetEntry(entryOS2, -500, 500); set => SetEntry(entryOS2, Math.Max(Math.Min(value, 500), -500)); }

    private void OnAdvancedClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        advancedGrid.IsVisible = !advancedGrid.IsVisible;
        btnAdvanced.Text = advancedGrid.IsVisible ? "Basic Settings" : "Advanced Settings";
    });

    private void OnLeftClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        waitUpdate = true;

        // Left first brings SF2 back up toward its base in steps of 10, snaps to base when within
        // 10, and only at or above base lowers SF0. With base 1000: SF2 985 becomes 995, then
        // 1000; after that SF0 1000 becomes 990.
        if (SF2 - Global.Scanners[scannerIdx].basesf[2] < -10)
            SF2 += 10;
        else if (SF2 - Global.Scanners[scannerIdx].basesf[2] < 0)
            SF2 = Global.Scanners[scannerIdx].basesf[2];
        else if (SF0 >= 510)
            SF0 -= 10;
        else
            await (Global.AlertPage?.DisplayAlertAsync("Error", "Maximum reached.", "OK") ?? Task.CompletedTask);

        UpdateSetting();
    });

    private void OnRightClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        waitUpdate = true;

        // Mirrors left: it first undoes an SF0 reduction, then lowers SF2.
        if (SF0 - Global.Scanners[scannerIdx].basesf[0] < -10)
            SF0 += 10;
        else if (SF0 - Global.Scanners[scannerIdx].basesf[0] < 0)
            SF0 = Global.Scanners[scannerIdx].basesf[0];
        else if (SF2 >= 510)
            SF2 -= 10;
        else
            await (Global.AlertPage?.DisplayAlertAsync("Error", "Maximum reached.", "OK") ?? Task.CompletedTask);

        UpdateSetting();
    });

    private void OnWarmClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        waitUpdate = true;

        // While OS0 and OS2 both sit below base, warm raises each by 5 to undo a cooling;
        // otherwise it raises OS1 by 10, and the 490 check keeps that within 500.
        if (OS0 - Global.Scanners[scannerIdx].baseos[0] < 0 && OS2 - Global.Scanners[scannerIdx].baseos[2] < 0)
        {
            OS0 += 5;
            OS2 += 5;
        }
        else if (OS1 <= 490)
        {
            OS1 += 10;
        }
        else
        {
            await (Global.AlertPage?.DisplayAlertAsync("Error", "Maximum reached.", "OK") ?? Task.CompletedTask);
        }

        UpdateSetting();
    });

    private void OnCoolerClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        waitUpdate = true;

        // Mirrors warm: it lowers OS0 and OS2 while both are above base, otherwise lowers OS1 by
        // 10 down to -500.
        if (OS0 - Global.Scanners[scannerIdx].baseos[0] > 0 && OS2 - Global.Scanners[scannerIdx].baseos[2] > 0)
        {
            OS0 -= 5;
            OS2 -= 5;
        }
        else if (OS1 >= -490)
        {
            OS1 -= 10;
        }
        else
        {
            await (Global.AlertPage?.DisplayAlertAsync("Error", "Maximum reached.", "OK") ?? Task.CompletedTask);
        }

        UpdateSetting();

    });

    private void OnResetClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        // Suppression keeps the five entry changes from each writing a partly reset set of values
        // to the scanner before all entries hold the baseline; the whole set is written after.
        SuppressChanges = true;
        SetEntry(entrySF0, Global.Scanners[scannerIdx].basesf[0]);
        SetEntry(entrySF2, Global.Scanners[scannerIdx].basesf[2]);
        SetEntry(entryOS0, Global.Scanners[scannerIdx].baseos[0]);
        SetEntry(entryOS1, Global.Scanners[scannerIdx].baseos[1]);
        SetEntry(entryOS2, Global.Scanners[scannerIdx].baseos[2]);
        SuppressChanges = false;
        waitUpdate = true;
        // Runs the write-back once with all five baseline values; setting waitUpdate just before
        // keeps it from relabelling, so UpdateSetting runs only once.
        OnNudChanged(entrySF0, null!);
        UpdateSetting();
    });

    private void UpdateSetting() => Global.Safe(GetType().Name, async () =>
    {
        // Clearing the flag here lets later typed edits relabel immediately through OnNudChanged.
        waitUpdate = false;

        updateCallback?.Invoke();

        // lr is the SF0 deviation minus the SF2 deviation, and wc sums the three offset
        // deviations. With bases 1000/1000 and 0/0/0, SF0 990, SF2 1000 and OS1 20 give lr -10 and
        // wc 20, shown as "L10 W20"; a zero shows "B".
        int lr = (SF0 - Global.Scanners[scannerIdx].basesf[0]) - (SF2 - Global.Scanners[scannerIdx].basesf[2]);
        int wc = (OS0 - Global.Scanners[scannerIdx].baseos[0]) +
                 (OS1 - Global.Scanners[scannerIdx].baseos[1]) +
                 (OS2 - Global.Scanners[scannerIdx].baseos[2]);

        lblSetting.Text = (lr < 0 ? $"L{-lr}" : lr > 0 ? $"R{lr}" : "B") + ' ' +
                          (wc < 0 ? $"C{-wc}" : wc > 0 ? $"W{wc}" : "B");
    });

    private void OnNudChanged(object sender, TextChangedEventArgs e)
    {
        if (!SuppressChanges) Global.Safe(GetType().Name, async () =>
        {
            // Writes all five values, not just the changed entry, each read through the clamping
            // getters.
            if (updateCallback != null)
            {
                Global.Scanners[scannerIdx].sf[0] = SF0;
                Global.Scanners[scannerIdx].sf[2] = SF2;
                Global.Scanners[scannerIdx].os[0] = OS0;
                Global.Scanners[scannerIdx].os[1] = OS1;
                Global.Scanners[scannerIdx].os[2] = OS2;
            }

            if (!waitUpdate)
                UpdateSetting();
        });
    }

    private void OnOkClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        // Set before the closing check, so OK still marks acceptance when a close is already under
        // way.
        Accepted = true;
        if (!_closing)
        {
            _closing = true;
            await CloseAsync();
        }
    });

    private async void OnCancelClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        // Cancel closes without touching Accepted, so it stays false unless OK was pressed first.
        if (!_closing)
        {
            _closing = true;
            await CloseAsync();
        }
    });
}
