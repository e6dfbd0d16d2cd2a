/*
 * Runs a guided range-of-motion procedure against a two-sensor device reached over a serial port
 * or Bluetooth LE, working through the procedure's tests in order and recording two measured parts
 * per test, with one or three repetitions each. Incoming text is gathered into a shared buffer. A
 * 16 ms dispatcher timer splits it into lines, and the lines drive a zeroing sub-state and then
 * the test state machine (Neutral → WaitFor0 → Part1 ⇄ ReturnTo01 → Part2 ⇄ ReturnTo02 → Done). A
 * button press, read from the device or the keyboard, moves the test state machine forward, and
 * the angles in the latest data record decide whether the press counts. Two SkiaSharp canvases
 * draw the live dial and the results grid from the same fields. When every test is done, the
 * results are packed into a procedure result that is saved when the page closes. A hidden settings
 * panel edits the in-memory test definitions and builds SQL text for the clipboard.
 */
namespace PelriVan;

using System.Runtime.InteropServices;
using Flurl.Http;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using Plugin.Maui.KeyListener;
using RJCP.IO.Ports;

public partial class ROMTestPage : ContentPage
{
    /// <summary>
    /// Completed when the page goes away. CloseAsync sets it to true first, so the false set later
    /// by Cleanup has no effect. If the page is left any other way, Cleanup sets it to false.
    /// </summary>
    public static TaskCompletionSource<bool> ResultCompletionSource { get; set; } = new TaskCompletionSource<bool>();

    /// <summary>
    /// Static inputs read by the constructor. They must be set before the page is built: ProcIdx
    /// chooses the procedure entry, and Triple chooses three repetitions instead of one.
    /// </summary>
    public static int ProcIdx { get; set; }
    public static bool Triple { get; set; }

    private bool _closing = false;

    /// <summary>
    /// The order of the members matters, because HandleButton and ProcessLine move between states
    /// with ++, -- and += 1. For example, Part1++ gives ReturnTo01, and ReturnTo01-- gives Part1.
    /// </summary>
    enum TestState { Zeroing, Neutral, WaitFor0, Part1, ReturnTo01, Part2, ReturnTo02, Done, AllDone }
    /// <summary>
    /// Zeroing over serial moves forward through these states in order. WaitForInit is the default
    /// value, so it is the starting point when the page opens.
    /// </summary>
    enum ZeroState { WaitForInit, WaitForReset, WaitFor0, TakingData, Done }

    /// <summary>
    /// The number of quiet D records zeroing needs. Once the count goes above 25 with no deviation
    /// beyond ZeroThresh, DrawZeroingOverlay ends the zeroing.
    /// </summary>
    const int ZeroCounts = 25;
    /// <summary>
    /// During zeroing, a deviation of d is drawn d × 90 degrees from north. The dial labels run
    /// from -1 to 1, so the full ±1 range spans a half circle.
    /// </summary>
    const float ZeroScale = 90f;

    /// <summary>
    /// During zeroing, all six entries hold raw readings. During a test, only entries 0 and 1 are
    /// used: they hold the chosen, sign-corrected axis of unit A and unit B.
    /// </summary>
    float[] angle = new float[6];
    /// <summary>
    /// Reference angles. NaN means not yet captured, and the first valid reading after a reset
    /// fills the entry.
    /// </summary>
    float[] angleLock = { float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN };
    /// <summary>
    /// The value shown by the dial needle. It is the relative angle between the two units, measured
    /// from the locked references and given a sign by direction.
    /// </summary>
    float angleDelta;
    /// <summary>
    /// Results indexed as [test, part, rep]. NaN means not measured yet, and -1 marks a part 2 that
    /// is not tested.
    /// </summary>
    readonly float[,,] results;
    /// <summary>
    /// The sign chosen at the first Part1 press of a test, so that both parts can be stored as
    /// positive magnitudes. It is 0 until that press.
    /// </summary>
    int direction;
    TestState state = TestState.Neutral;
    ZeroState zeroState;
    int zeroDataCount;
    bool button;
    /// <summary>
    /// Cleared by BDIS/GDIS lines and set again by BREC/GREC lines. While it is false, button
    /// presses are refused and the dial shows a disconnect warning.
    /// </summary>
    bool BCon = true;
    /// <summary>
    /// Flipped on every dial paint, which makes the disconnect warning alternate between yellow and
    /// red until drawAltEnd passes.
    /// </summary>
    bool altDraw;
    DateTime drawAltEnd = DateTime.MinValue;
    float maxZero;
    /// <summary>
    /// The largest allowed drift in any locked axis while zeroing. The Add key raises it by 0.05,
    /// and nothing in this page lowers it.
    /// </summary>
    float ZeroThresh = 0.2f;
    /// <summary>
    /// Set while a timer tick is being handled, so a tick that fires during that work returns at
    /// once instead of running a second time.
    /// </summary>
    volatile bool tROMBusy;
    /// <summary>
    /// Holds text received from the serial port or the BLE events until a newline completes a line.
    /// </summary>
    string inData = "";
    readonly char[] splitChar = { ' ', '\r', '\n', ',', ':', '\t' };
    int curRep;
    int curTest;
    /// <summary>
    /// Set once in the constructor, to 3 in triple mode and 1 otherwise. It fixes the size of the
    /// last dimension of results.
    /// </summary>
    readonly int reps = 1;

    readonly Guid rom_p_dID;
    readonly Guid rom_gID;
    readonly ROM_P_D procedure;
    readonly List<ROM_T_D> tests;
    readonly List<float[]> normals;
    ROMProcedureResult? procedureResult;

    bool pauseProcedureUpdate;
    bool pauseTestUpdate;
    bool procedureDetailsChanged;
    bool testDetailsChanged;

    readonly SerialPortStream? spROM;
    IDispatcherTimer? tROM;
    readonly bool _useBLE;
    ROMBLE? _romBle;

    readonly KeyboardBehavior keyboardBehavior = new KeyboardBehavior();

    /// <summary>
    /// Reads the static inputs, loads the tests and their normal values, and fetches any missing
    /// media. It then sizes and clears the results and fills the panel and labels. After that it
    /// opens the serial port, when BLE is not used, and starts the timer. Finally it begins
    /// zeroing, either by sending the serial start commands or by attaching to the BLE device.
    /// </summary>
    public ROMTestPage()
    {
        InitializeComponent();
        rom_p_dID = Global.Settings.ROM_C_Ps[ProcIdx].rom_p_dID;
        rom_gID = Global.Settings.ROM_C_Ps[ProcIdx].rom_gID;
        reps = Triple ? 3 : 1;
        mainGrid.ColumnDefinitions[2].Width = new GridLength(Triple ? 330 : 190);
        procedure = Global.Settings.ROM_P_Ds[rom_p_dID];
        Global.GetROMTests(rom_p_dID, rom_gID, out tests, out normals);

        // Downloads a media file into the local media folder only when it is not already there.
        // The call blocks until the download finishes. Failures are swallowed, so an image that
        // cannot be fetched just shows as empty in LoadPlacementImage.
        void FetchMedia(string? url)
        {
            try
            {
                if (!string.IsNullOrEmpty(url) && !File.Exists(Global.romMediaPath + url))
                    Task.Run(() => Global.API.GetROMMedia(url, Global.romMediaPath)).GetAwaiter().GetResult();
            }
            catch { }
        }

        foreach (var test in tests)
        {
            FetchMedia(test.neutralImgURL);
            FetchMedia(test.part1ImgURL);
            FetchMedia(test.part2ImgURL);
        }

        // Made after the tests are loaded, because its first dimension is the number of tests.
        // ResetResults then fills every cell with NaN.
        results = new float[tests.Count, 2, reps];
        ResetResults();
        FillProcedureDetails();
        FillTestDetails();
        UpdateState();

        _useBLE = ROMCalInterface.UseBLE;
        if (!_useBLE)
        {
            try
            {
                // If opening fails, spROM stays null or closed, and ProcessSerial and SendG then
                // return without doing anything. The error appears only in an alert.
                spROM = new SerialPortStream(ROMCalInterface.SerialPort, 115200);
                spROM.Open();
                spROM.DiscardInBuffer();
            }
            catch (Exception ex)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    DisplayAlertAsync("Serial Port", ex.Message, "OK");
                });
            }
        }

        tROM = Dispatcher.CreateTimer();
        tROM.Interval = TimeSpan.FromMilliseconds(16);
        // Removing the handler before adding it ensures OnTimerTick is subscribed exactly once.
        tROM.Tick -= OnTimerTick;
        tROM.Tick += OnTimerTick;
        tROM.Start();
        // Set after UpdateState has run, so the labels show the Neutral text. The dial, however,
        // draws the zeroing overlay straight away.
        state = TestState.Zeroing;

        if (_useBLE)
        {
            // Reuses the shared device when it has the configured name. Otherwise any other device
            // is disconnected and replaced, and the new one is published through Global.ROMDevice.
            _romBle = Global.ROMDevice;
            if (_romBle == null || _romBle.DeviceName != ROMCalInterface.BLEDevice)
            {
                _romBle?.Disconnect();
                _romBle = new ROMBLE(ROMCalInterface.BLEDevice);
                Global.ROMDevice = _romBle;
                _romBle.Connect();
            }
            // A b_Axis above 5 marks the glasses unit, and the first test decides this for the
            // whole procedure.
            _romBle.UseGlasses = tests.Count > 0 && tests[0].b_Axis > 5;
            _romBle.DataReceived += OnRomBleDataReceived;
            _romBle.StateChanged += OnRomBleStateChanged;
            // In BLE mode the page returns here and does not send the serial start commands below.
            // Zeroing ends through OnRomBleStateChanged instead.
            _romBle.CheckZero();
            return;
        }
        // In serial mode zeroing starts from WaitForInit. The device's reply line beginning with
        // 'Z' is handled in ProcessLine.
        RomWrite("n");
        SendG();
    }

    /// <summary>
    /// Detaches the keyboard and the go-back hook, then calls Cleanup so the timer, the device
    /// handlers and any pending edits from the panel are dealt with.
    /// </summary>
    protected override void OnNavigatedFrom(NavigatedFromEventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        keyboardBehavior.KeyUp -= OnKeyUp;
        Behaviors.Remove(keyboardBehavior);
        Global.ReleaseGoBack(Close);
        Cleanup();
    });

    protected override void OnNavigatedTo(NavigatedToEventArgs args) => Global.Safe(GetType().Name, async () =>
    {
        keyboardBehavior.KeyUp -= OnKeyUp;
        keyboardBehavior.KeyUp += OnKeyUp;
        Behaviors.Add(keyboardBehavior);
        Global.GoBackCallBack = Close;
    });

    private void Close() => Global.Safe(GetType().Name, CloseAsync);

    /// <summary>
    /// Stops and drops the timer so no more ticks reach the port. It unhooks the BLE events but
    /// leaves the shared device connected, or it closes the serial port. It then copies any unsaved
    /// panel edits into the in-memory definitions.
    /// </summary>
    void Cleanup() => Global.Safe(GetType().Name, async () =>
    {
        tROM?.Stop();
        tROM = null;
        if (_useBLE)
        {
            if (_romBle != null)
            {
                _romBle.DataReceived -= OnRomBleDataReceived;
                _romBle.StateChanged -= OnRomBleStateChanged;
                _romBle = null;
            }
        }
        else if (spROM?.IsOpen ?? false)
            spROM.Close();
        if(procedureDetailsChanged) SaveProcedureDetails();
        if(testDetailsChanged) SaveTestDetails(curTest);
        ResultCompletionSource?.TrySetResult(false);
    });

    /// <summary>
    /// The _closing flag makes a second close request, for example Escape pressed while the comment
    /// prompt is open, return without doing anything. A result exists only after the procedure
    /// reaches AllDone.
    /// </summary>
    async Task CloseAsync()
    {
        if (_closing) return;
        _closing = true;
        if (procedureResult != null)
        {
            // A comment is asked for only when the save mode is not AutoSave and the comment is
            // still empty. A cancelled prompt returns null, and the comment is left as it was.
            if (Global.Settings.SaveMode != Global.SaveModes.AutoSave && procedureResult.comment == "")
            {
                var comment = await DisplayPromptAsync("ROM Comment", "Enter comment:");
                if (comment != null)
                    procedureResult.comment = comment;
            }
            // The result is saved in every mode except SaveOnlyIfComment with no comment. It is
            // added at the front of the patient's list, so the newest result comes first.
            if ((Global.Settings.SaveMode != Global.SaveModes.SaveOnlyIfComment || !string.IsNullOrEmpty(procedureResult.comment)))
            {
                procedureResult.procedureResultsID = procedureResult.Save();
                Global.Patient?.ROMResults.Insert(0, procedureResult);
            }
        }
        ResultCompletionSource?.TrySetResult(true);
        await Shell.Current.GoToAsync("..");
    }

    /// <summary>
    /// Only the topmost page reacts. While the settings panel is open, only Escape is handled, so
    /// keys typed into the panel do not press the button or start zeroing.
    /// </summary>
    void OnKeyUp(object sender, KeyPressedEventArgs args) => Global.Safe(GetType().Name, async () =>
    {
        if (!Global.IsTopmostPopup(this)) return;
        if (!settingsPanel.IsVisible)
        {
            switch (args.Key)
            {
                case KeyboardKeys.B:
                case KeyboardKeys.Enter:
                    // A key press only sets the flag. The next timer tick handles it, and no press
                    // is queued once the procedure is AllDone.
                    if (state != TestState.AllDone)
                    {
                        button = true;
                        args.Handled = true;
                    }
                    break;
                case KeyboardKeys.S: settingsPanel.IsVisible = true; args.Handled = true; break;
                case KeyboardKeys.Z: Zero(); args.Handled = true; break;
                case KeyboardKeys.Add: ZeroThresh += 0.05f; args.Handled = true; break;
            }
        }
        if (args.Key == KeyboardKeys.Escape)
        {
            args.Handled = true;
            CloseAsync();
        }
    });

    /// <summary>
    /// Called about 60 times a second. The busy flag is cleared in finally, so an exception cannot
    /// leave the timer blocked for good.
    /// </summary>
    void OnTimerTick(object sender, EventArgs e)
    {
        if (tROMBusy) return;
        tROMBusy = true;
        try
        {
            ProcessSerial();
        }
        finally
        {
            tROMBusy = false;
        }
    }
    
    /// <summary>
    /// Appends any waiting serial text. BLE text arrives through OnRomBleDataReceived instead. The
    /// method first acts on a button press, then hands each complete line to ProcessLine, and text
    /// after the last newline waits for the next tick.
    /// </summary>
    void ProcessSerial() => Global.Safe(GetType().Name, async () => // ProcessSerial
    {
        if (!_useBLE)
        {
            if (spROM is not { IsOpen: true })
                return;
            inData += spROM.ReadExisting();
        }
        // Any 'X' in the buffer counts as a device button press, whether or not its line is
        // complete. It stays in inData until the line holding it is taken off below.
        button |= inData.Contains('X');
        if (button)
        {
            button = false;
            if (BCon) HandleButton();
            else
            {
                // A press while a unit is disconnected is refused with an error sound. It also
                // starts one second in which the disconnect text alternates colour.
                drawAltEnd = DateTime.Now + TimeSpan.FromSeconds(1);
                Global.Sounds.ROMError.Play();
            }
        }
        // Each pass cuts off the text before the first '\n' and splits it into tokens. For
        // example, "D 1 2 3 4 5 6\r" becomes eight characters of separators plus seven tokens.
        // ProcessLine may replace inData through SendG, and the loop reads the new buffer.
        while (inData.IndexOf('\n') is var index and >= 0) // ProcessLine
        {
            var split = inData[..index].Split(splitChar, StringSplitOptions.RemoveEmptyEntries);
            inData = inData[(index + 1)..];
            ProcessLine(split);
        }
    });

    /// <summary>
    /// Checks the press against the current state and the latest angles, records a result when the
    /// motion is valid, and moves the state forward. If the test reaches Done, it then moves
    /// straight on to the next test's Neutral state, or to AllDone after the last test.
    /// </summary>
    void HandleButton() => Global.Safe(GetType().Name, async () =>
    {
        // These are the two units' angles relative to their locked references, each folded into
        // the range (-180, 180]. The relative angle between the units is Norm(angle0 - angle1).
        var angle0 = Norm(angle[0] - angleLock[0]);
        var angle1 = Norm(angle[1] - angleLock[1]);
        switch (state)
        {
            // Writes the register commands chosen by the test's axis codes, then goes to WaitFor0.
            // ProcessLine later moves on to Part1 when the next 8-field Acc record arrives.
            case TestState.Neutral:
                if (tests[curTest].a_Axis % 3 == 1) RomWrite("r3"); else RomWrite("r0");
                if (tests[curTest].b_Axis > 5) // Glasses (Register 2 or Register 5)
                    { if (tests[curTest].b_Axis % 3 == 1) RomWrite("r5"); else RomWrite("r2"); }
                else
                    { if (tests[curTest].b_Axis % 3 == 1) RomWrite("r4"); else RomWrite("r1"); }
                state++;
                UpdateState();
                direction = 0;
                Global.Sounds.ROMBeep.Play();
                break;
            // A press while returning to neutral is not accepted, because the return is detected
            // from the angles in ProcessLine.
            case TestState.ReturnTo01:
            case TestState.ReturnTo02:
                Global.Sounds.ROMError.Play();
                break;
            case TestState.Part1:
                // The first Part1 press of a test fixes direction so that the current relative
                // angle becomes negative. For example, Norm(angle0 - angle1) = -40 gives direction
                // 1, the check below passes, and 40 is stored. A relative angle of exactly 0
                // leaves direction at 0 and the press is refused.
                if (direction == 0)
                    direction = -Math.Sign(Norm(angle0 - angle1));
                if (Norm(angle0 - angle1) * direction < 0)
                {
                    results[curTest, 0, curRep] = Norm(angle0 - angle1) * -direction;
                    if (curRep > 0)
                    {
                        // Checks a later repetition against the first. Above 60 degrees it must
                        // lie within ±5% (first 80 allows 76 to 84). At 60 or below it must lie
                        // within ±3 degrees. If it falls outside, the new value becomes repetition
                        // 0, the others are cleared, and counting starts over.
                        if (results[curTest, 0, 0] > 60 && (results[curTest, 0, curRep] > results[curTest, 0, 0] * 1.05f || results[curTest, 0, curRep] < results[curTest, 0, 0] * .95f) ||
                            results[curTest, 0, 0] <= 60 && (results[curTest, 0, curRep] - results[curTest, 0, 0] > 3 || results[curTest, 0, curRep] - results[curTest, 0, 0] < -3))
                        {
                            results[curTest, 0, 0] = results[curTest, 0, curRep];
                            for (int rep = 1; rep < reps; rep++)
                                results[curTest, 0, rep] = float.NaN;
                            curRep = 0;
                        }
                    }
                    resultsCanvas.InvalidateSurface();
                    // After a repetition that is not the last, the state goes to ReturnTo01 to
                    // wait for the limb to come back. After the last one it skips that state and
                    // goes straight to Part2.
                    state++;
                    if (curRep + 1 >= reps)
                    {
                        state = TestState.Part2;
                        curRep = 0;
                        // A part-2 normal of 0 means the test has no second part. The test ends
                        // here, and part 2 is filled with -1 so the results grid shows it as
                        // empty.
                        if (normals[curTest][1] == 0) // Part2 not tested
                        {     
                            state = TestState.Done;
                            for (int rep = 0; rep < reps; rep++) results[curTest, 1, rep] = -1;
                        }
                    }
                    UpdateState();
                    Global.Sounds.ROMBeep.Play();
                }
                else
                    Global.Sounds.ROMError.Play();
                break;
            case TestState.Part2:
                // Part 2 is the motion opposite to part 1, so the relative angle must have the
                // sign of direction, and the stored value is positive. For example, with direction
                // 1 and Norm = 35, 35 is stored.
                if (Norm(angle0 - angle1) * direction > 0)
                {
                    results[curTest, 1, curRep] = Norm(angle0 - angle1) * direction;
                    if (curRep > 0)
                    {
                        // This check matches the Part1 check, except that the ±5% rule begins at
                        // exactly 60 here instead of above 60.
                        if (results[curTest, 1, 0] >= 60f && (results[curTest, 1, curRep] > results[curTest, 1, 0] * 1.05f || results[curTest, 1, curRep] < results[curTest, 1, 0] * .95f)
                            || results[curTest, 1, 0] < 60 && (results[curTest, 1, curRep] - results[curTest, 1, 0] > 3 || results[curTest, 1, curRep] - results[curTest, 1, 0] < -3))
                        {
                            results[curTest, 1, 0] = results[curTest, 1, curRep];
                            for (int rep = 1; rep < reps; rep++) results[curTest, 1, rep] = float.NaN;
                            curRep = 0;
                        }
                    }
                    resultsCanvas.InvalidateSurface();
                    // One increment goes to ReturnTo02. When this was the last repetition, a
                    // second increment goes on to Done.
                    state++;
                    if (curRep + 1 >= reps)
                        state++;
                    UpdateState();
                    Global.Sounds.ROMBeep.Play();
                }
                else
                    Global.Sounds.ROMError.Play();
                break;
        }
        // Passing Done moves the test on at once. After the last test, the page goes back to test
        // 0 for review, disables the single-test reset and builds the result.
        if (state == TestState.Done)
        {
            if (curTest + 1 < tests.Count)
            {
                state = TestState.Neutral;
                curRep = 0;
                SetTestIndex(curTest + 1);
                FillTestDetails();
                UpdateState();
            }
            else
            {
                state = TestState.AllDone;
                UpdateState();
                btnReset.IsEnabled = false;
                SetTestIndex(0);
                BuildProcedureResult();
            }
        }
    });

    /// <summary>
    /// Packs results into a new procedure result in the order of the tests. Each value is rounded
    /// to a whole degree, so NaN stays NaN and -1 stays -1.
    /// </summary>
    void BuildProcedureResult() => Global.Safe(GetType().Name, async () =>
    {
        procedureResult = new ROMProcedureResult
        {
            tripple = reps == 3,
            procedureDateTime = DateTime.Now,
            rom_p_dID = rom_p_dID,
            rom_gID = rom_gID
        }; 
        for (int i = 0; i < tests.Count; i++)
        {
            var testResult = new ROMTestResult(procedureResult.tripple) { rom_t_dID = tests[i].rom_t_dID };
            for (int rep = 0; rep < reps; rep++)
            {
                for (int p = 0; p < 2; p++)
                    testResult.data[p,rep] = (float)Math.Round(results[i, p, rep]);
            }

            procedureResult.testResults.Add(testResult);  
        }
    });
    
    /// <summary>
    /// Handles one tokenised line by its first token and its length. "D" records with seven tokens
    /// carry six angles. Lines starting with "Acc", "A Unit", "ERR" and one-token lines report
    /// device status and move the zeroing and test state machines.
    /// </summary>
    void ProcessLine(string[] split) => Global.Safe(GetType().Name, async () =>
    {
        if (split.Length == 7 && split[0] == "D")
        {
            // Over serial, every data record is answered with a 'g' so the stream keeps running.
            // SendG(false) leaves the buffer as it is because the loop in ProcessSerial is still
            // reading it.
            if (!_useBLE) SendG(false); // Keep Alive

            if (state == TestState.Zeroing)
            {
                // Only records that arrive in TakingData count toward zeroing. Each of the six
                // axes locks to its first parsable value, and DrawZeroingOverlay then measures
                // drift from that value.
                if (zeroState == ZeroState.TakingData)
                {
                    zeroDataCount = zeroDataCount + 1;
                    for (int i = 0; i < 6; i++)
                    {
                        if (!float.TryParse(split[i + 1], out angle[i]))
                            angle[i] = float.NaN;
                        if (float.IsNaN(angleLock[i]) && !float.IsNaN(angle[i]))
                            angleLock[i] = angle[i];
                    }
                }
            }
            else
            {
                // Tokens 1 to 3 belong to unit A and tokens 4 to 6 to unit B. The axis code modulo
                // 3 picks the column: for example, a_Axis 4 reads token 2 and then flips its sign
                // because 4 >= 3.
                if (!float.TryParse(split[tests[curTest].a_Axis % 3 + 1], out angle[0]))
                    angle[0] = 0;
                if (!float.TryParse(split[tests[curTest].b_Axis % 3 + 4], out angle[1]))
                    angle[1] = 10;
                if (tests[curTest].a_Axis >= 3)
                    angle[0] = -angle[0];
                // For b_Axis, the inversion flag is bit value 3 under the glasses offset 6, so
                // b_Axis % 6 >= 3 checks it. For example, 10 gives 4, which means inverted.
                if (tests[curTest].b_Axis % 6 >= 3)
                    angle[1] = -angle[1];
            }

            switch (state)
            {
                case TestState.Neutral:
                case TestState.WaitFor0:
                case TestState.Done:
                case TestState.AllDone:
                    angleDelta = angle[0];
                    break;
                // The first record in each active state captures any missing reference. The needle
                // then shows the signed relative angle, which is negative while the limb moves
                // into part 1.
                case TestState.Part1:
                case TestState.ReturnTo01:
                case TestState.Part2:
                case TestState.ReturnTo02:
                    if (float.IsNaN(angleLock[0])) angleLock[0] = angle[0];
                    if (float.IsNaN(angleLock[1])) angleLock[1] = angle[1];
                    var delta0 = Norm(angle[0] - angleLock[0]);
                    var delta1 = Norm(angle[1] - angleLock[1]);
                    angleDelta = Norm(delta0 - delta1);
                    // Before the first Part1 press the needle is kept on the negative
                    // (counter-clockwise) side, whatever the sign of the angle.
                    if (direction == 0)
                        angleDelta = -Math.Abs(angleDelta);
                    else
                        angleDelta *= direction;
                    // The return counts once the needle crosses back through zero. If repetitions
                    // remain, the state drops back to the part's measuring state. Otherwise it
                    // moves forward one state.
                    if (state == TestState.ReturnTo01 && angleDelta >= 0 || state == TestState.ReturnTo02 && angleDelta <= 0)
                    {
                        curRep++;
                        if (curRep < reps)
                        {
                            state--;
                            UpdateState();
                        }
                        else
                        {
                            curRep = 0;
                            state += 1;
                            UpdateState();
                        }
                        Global.Sounds.ROMZero.Play();
                    }
                    break;
            }
            // Clears the references so the next measurement captures fresh ones.
            if (state == TestState.Done)
            {
                angleLock[0] = angleLock[1] = float.NaN;
            }
            dialCanvas.InvalidateSurface();
        }
        if (split.Length == 2 && split[0] == "ERR")
            MainThread.BeginInvokeOnMainThread(() =>
            {
                DisplayAlertAsync("Error", "ERR: " + split[1], "OK");
            });
        // Writes "u" when the device reports the opposite of what the page expects: "ON" during
        // zeroing, or "OFF" outside it.
        if (split.Length == 2 && split[0] == "Acc")
        {
            if (state == TestState.Zeroing && split[1] == "ON" ||
                state != TestState.Zeroing && split[1] == "OFF")
                RomWrite("u");
        }
        // An "A Unit" line moves zeroing from WaitForReset to WaitFor0.
        if (split.Length == 2 && split[1] == "Unit" && split[0] == "A")
        {
            if (zeroState == ZeroState.WaitForReset)
                zeroState++;
        }
        // The first 8-token Acc record after the reset starts data taking. It flushes the buffer
        // and clears the drift tally so that only records after this point count.
        if (split.Length == 8 && split[0] == "Acc" && zeroState == ZeroState.WaitFor0)
        {
            // First Main Data Record.
            zeroState++;
            SendG();
            maxZero = 0;
            zeroDataCount = 0;
        }
        // The same kind of record also ends WaitFor0 after a Neutral press. Clearing the
        // references here means Part1 locks onto the first data record that follows.
        if (split.Length == 8 && split[0] == "Acc" && state == TestState.WaitFor0)
        {
            state++;
            UpdateState();
            angleLock[0] = angleLock[1] = float.NaN;
        }
        if (split.Length == 1)
        {
            if (split[0] == "BDIS" || split[0] == "GDIS")
                BCon = false;
            if (split[0] == "BREC" || split[0] == "GREC")
                BCon = true;
            // The reply to the start-up request. A second character of '+' skips data taking and
            // goes straight to Neutral. Any other character starts TakingData.
            if (split[0][0] == 'Z' && state == TestState.Zeroing && zeroState == ZeroState.WaitForInit)
            {
                SendG();
                RomWrite("n");
                if (split[0][1] == '+')
                {
                    zeroState = ZeroState.Done;
                    state = TestState.Neutral;
                }
                else
                    zeroState = ZeroState.TakingData;
            }
        }
    });

    /// <summary>
    /// Text received while the device is not fully connected is dropped, so leftover text from
    /// setup never reaches the line parser.
    /// </summary>
    private void OnRomBleDataReceived(object? sender, string data)
    {
        if (_romBle?.State == ROMBLE.ConnectionState.Connected) inData += data;
    }

    /// <summary>
    /// A move to Connected during zeroing counts as zeroing finished: references and buffer are
    /// cleared and the current test is reset. Any state other than Connected sends the page back to
    /// Zeroing, where the dial shows the connection status.
    /// </summary>
    private void OnRomBleStateChanged(object? sender, ROMBLE.ConnectionState  romState) => Global.Safe(GetType().Name, async () =>
    {
        if (romState == ROMBLE.ConnectionState.Connected)
        {
            if (state == TestState.Zeroing)
            {
                zeroState = ZeroState.Done;
                state = TestState.Neutral;
                angleLock = new[] { float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN };
                inData = "";
                UpdateState();
                OnResetClicked(this, EventArgs.Empty);
            }
        }
        else
        {
            state = TestState.Zeroing;
            UpdateState();
        }
        dialCanvas.InvalidateSurface();
    });

    /// <summary>
    /// Sends a command over whichever link is in use. It does nothing when that link object is
    /// null.
    /// </summary>
    void RomWrite(string data)
    {
        if (_useBLE) _romBle?.Write(data);
        else spROM?.Write(data);
    }

    /// <summary>
    /// Requests the next data record with "g". When clearBuffer is set, pending serial text is
    /// drained first and inData is cleared. Only an "Acc: ON" or "Acc: OFF" marker is kept, as a
    /// line of its own, so ProcessLine still reacts to it.
    /// </summary>
    void SendG(bool clearBuffer = true) => Global.Safe(GetType().Name, async () =>
    {
        if (clearBuffer)
        {
            if (!_useBLE)
            {
                if (spROM == null) return;
                inData += spROM.ReadExisting();
                spROM.DiscardInBuffer();
            }
            if (inData.Contains("Acc: ON"))
                inData = "Acc: ON\n";
            else if (inData.Contains("Acc: OFF"))
                inData = "Acc: OFF\n";
            else
                inData = "";
        }
        RomWrite("g");
    });

    /// <summary>
    /// Restarts zeroing. In BLE mode the device does the work and the state-change event finishes
    /// it. Over serial, the method resets the tallies and locks, sends the zero and register
    /// commands, and waits for the "A Unit" line.
    /// </summary>
    void Zero() => Global.Safe(GetType().Name, async () =>
    {
        if (_useBLE)
        {
            inData = "";
            _romBle?.Zero();
            state = TestState.Zeroing;
            UpdateState();
            return;
        }
        if (spROM == null) return;
        // Reads and throws away everything waiting on the port, so no stale record is counted
        // toward the new zeroing.
        inData = spROM.ReadExisting();
        spROM.DiscardInBuffer();
        inData = "";
        RomWrite("z");
        // The register command sent depends on whether the current test uses the glasses unit.
        if (tests[curTest].b_Axis > 5)
            RomWrite("r2");
        else
            RomWrite("r1");
        RomWrite("r0");
        zeroDataCount = 0;
        maxZero = 0;
        angleLock = new[] { float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN };
        zeroState = ZeroState.WaitForReset;
        state = TestState.Zeroing;
    });

    void ResetResults() => Global.Safe(GetType().Name, async () =>
    {
        for (int i = 0; i < tests.Count; i++)
            ResetResults(i);
    });

    /// <summary>
    /// Puts NaN in every repetition of both parts of one test, so the grid shows empty cells and
    /// the dial shows no average.
    /// </summary>
    void ResetResults(int idx) => Global.Safe(GetType().Name, async () =>
    {
        for (int i = 0; i < reps; i++)
        {
            results[idx,0,i] = float.NaN;
            results[idx,1,i] = float.NaN;
        }
    });

    /// <summary>
    /// Folds any angle into (-180, 180]. For example, 270 becomes -90, -190 gives -190 % 360 = -190
    /// and then 170, and both 180 and -180 become 180. NaN passes through unchanged.
    /// </summary>
    static float Norm(float angle)
    {
        var val = angle % 360;
        if (val < 0)
            val += 360;
        if (val > 180)
            val -= 360;
        return val;
    }

    /// <summary>
    /// Shows the image, part name and instructions for the current state. The return states keep
    /// the part's name but show the neutral image and text. Zeroing matches no case and changes
    /// only the names.
    /// </summary>
    void UpdateState() => Global.Safe(GetType().Name, async () =>
    {
        lProcedureName.Text = procedure.procedureName;
        lTestName.Text = state == TestState.AllDone ? "Procedure Complete" : tests[curTest].testName;
        switch (state)
        {
            case TestState.Neutral:
            case TestState.WaitFor0:
            case TestState.Done:
            case TestState.AllDone:
                LoadPlacementImage(tests[curTest].neutralImgURL);
                if (state != TestState.AllDone)
                {
                    lTestInstructions.Text = tests[curTest].neutralText;
                    lPartName.Text = tests[curTest].neutralName;
                }
                else
                {
                    lTestInstructions.Text = "";
                    lPartName.Text = "All Done";
                }
                break;
            case TestState.ReturnTo01:
                LoadPlacementImage(tests[curTest].neutralImgURL);
                lPartName.Text = tests[curTest].part1Name;
                lTestInstructions.Text = tests[curTest].neutralText;
                break;
            case TestState.ReturnTo02:
                LoadPlacementImage(tests[curTest].neutralImgURL);
                lPartName.Text = tests[curTest].part2Name;
                lTestInstructions.Text = tests[curTest].neutralText;
                break;
            case TestState.Part1:
                LoadPlacementImage(tests[curTest].part1ImgURL);
                lTestInstructions.Text = tests[curTest].part1Text;
                lPartName.Text = tests[curTest].part1Name;
                break;
            case TestState.Part2:
                LoadPlacementImage(tests[curTest].part2ImgURL);
                lTestInstructions.Text = tests[curTest].part2Text;
                lPartName.Text = tests[curTest].part2Name;
                break;
        }
    });

    /// <summary>
    /// Shows the media image only if it exists on disk, and clears the image otherwise.
    /// </summary>
    void LoadPlacementImage(string? url) => Global.Safe(GetType().Name, async () =>
    {
        if (!string.IsNullOrEmpty(url) && File.Exists(Global.romMediaPath + url))
            imgPlacement.Source = ImageSource.FromFile(Global.romMediaPath + url);
        else
            imgPlacement.Source = null;
    });

    void SetTestIndex(int idx) => Global.Safe(GetType().Name, async () =>
    {
        // Edits pending in the panel belong to the test shown so far, so they are saved before
        // the index moves and FillTestDetails then has none left to write into the new test.
        if (testDetailsChanged) SaveTestDetails(curTest);
        testDetailsChanged = false;
        // Clamps the index to the valid test range. With an empty list the result is 0.
        curTest = Math.Max(0, Math.Min(tests.Count - 1, idx));
        lrom_t_dIDx.Text = $"{curTest + 1} of {tests.Count}";
    });
    
    /// <summary>
    /// Restarts only the current test. Locks, angles and results are cleared, so a fresh Neutral
    /// press starts over. Other tests keep their results.
    /// </summary>
    void OnResetClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        angleLock = new[] { float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN };
        angle = new[] { float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN };
        curRep = 0;
        ResetResults(curTest);
        state = TestState.Neutral;
        UpdateState();
        resultsCanvas.InvalidateSurface();
        dialCanvas.InvalidateSurface();
    });

    /// <summary>
    /// Clears every test and returns to test 0. This also re-enables the single-test reset that was
    /// disabled at AllDone.
    /// </summary>
    void OnResetAllClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        angleLock = new[] { float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN };
        angle = new[] { float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN };
        btnReset.IsEnabled = true;
        ResetResults();
        SetTestIndex(0);
        curRep = 0;
        state = TestState.Neutral;
        UpdateState();
        resultsCanvas.InvalidateSurface();
        dialCanvas.InvalidateSurface();
    });

    /// <summary>
    /// Does nothing before a result exists. It prompts only when the comment is null, and a
    /// cancelled prompt leaves the comment as it was.
    /// </summary>
    void OnPrintClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        if(procedureResult == null) return;
        if (procedureResult.comment == null)
        {
            var comment = await DisplayPromptAsync("ROM Comment", "Enter comment:");
            if (comment != null)
                procedureResult.comment = comment;
        }
    });
    
    void OnHideSettingsClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        settingsPanel.IsVisible = false;
    });

    /// <summary>
    /// Moving between tests discards any test in progress by returning to Neutral. After AllDone
    /// the state stays AllDone, so the tests can be browsed for review.
    /// </summary>
    void OnTestPrevClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        if (curTest > 0)
        {
            SetTestIndex(curTest - 1);
            FillTestDetails();
            curRep = 0;
            if(state != TestState.AllDone) state = TestState.Neutral;
            UpdateState();
        }
    });
    
    void OnTestNextClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        if (curTest < tests.Count - 1)
        {
            SetTestIndex(curTest + 1);
            FillTestDetails();
            curRep = 0;
            if(state != TestState.AllDone) state = TestState.Neutral;
            UpdateState();
        }
    });

    /// <summary>
    /// Doubles each single quote so the text fits inside a quoted SQL literal. A null input gives
    /// null, which interpolates as nothing.
    /// </summary>
    static string? SqlText(string? text) => text?.Replace("'", "''");
    
    /// <summary>
    /// The SQL text is copied to the clipboard and shown. It is not run here.
    /// </summary>
    void OnUpdateProcedureClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        var sql =
            $"UPDATE rom_p_d SET procedureName='{SqlText(tbProcedureName.Text)}', procedureDescription='{SqlText(tbProcedureDescription.Text)}' WHERE rom_p_dID='{rom_p_dID}'";
        await Clipboard.SetTextAsync(sql);
        await DisplayAlertAsync("SQL", sql, "OK");
    });
    
    void OnInsertProcedureClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        var sql =
            $"INSERT INTO rom_p_d (rom_p_dID, procedureName, procedureDescription) VALUES ('{Guid.NewGuid()}', '{SqlText(tbProcedureName.Text)}', '{SqlText(tbProcedureDescription.Text)}')";
        await Clipboard.SetTextAsync(sql);
        await DisplayAlertAsync("SQL", sql, "OK");
    });
    
    void OnUpdateTestClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        // The axis codes use the same packing as SaveTestDetails: unit index, plus 3 if inverted,
        // plus 6 for glasses. For example, unit 1, inverted, with glasses gives 10.
        var sql =
            $"UPDATE rom_t_d SET " +
            $"testName='{SqlText(tbTestName.Text)}', " +
            $"testDescription='{SqlText(tbTestDescription.Text)}', " +
            $"testAbv='{SqlText(tbAbbreviation.Text)}', " +
            $"a_Axis={cbUnitA.SelectedIndex + (cbInvertA.IsChecked ? 3 : 0)}, " +
            $"b_Axis={cbUnitB.SelectedIndex + (cbInvertB.IsChecked ? 3 : 0) + (cbGlasses.IsChecked ? 6 : 0)}, " +
            $"neutralName='{SqlText(tbNeutralName.Text)}', " +
            $"neutralText='{SqlText(tbNeutralText.Text)}', " +
            $"neutralImgURL='{SqlText(tbNeutralImage.Text)}', " +
            $"part1Name='{SqlText(tbPart1Name.Text)}', " +
            $"part1Text='{SqlText(tbPart1Text.Text)}', " +
            $"part1ImgURL='{SqlText(tbPart1Image.Text)}', " +
            $"part2Name='{SqlText(tbPart2Name.Text)}', " +
            $"part2Text='{SqlText(tbPart2Text.Text)}', " +
            $"part2ImgURL='{SqlText(tbPart2Image.Text)}' " +
            $"WHERE rom_t_dID='{tests[curTest].rom_t_dID}'";
        await Clipboard.SetTextAsync(sql);
        await DisplayAlertAsync("SQL", sql, "OK");
    });
    
    void OnInsertTestClicked(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        // Uses the bare SelectedIndex values for the axes, and leaves the four unlabelled columns
        // as empty strings.
        var sql =
            $"INSERT INTO rom_t_d VALUES (" +
            $"'{SqlText(tbTestName.Text)}', '{SqlText(tbTestDescription.Text)}', " +
            $"'{SqlText(tbAbbreviation.Text)}', {cbUnitA.SelectedIndex}, {cbUnitB.SelectedIndex}, " +
            $"'{SqlText(tbNeutralName.Text)}', '{SqlText(tbNeutralText.Text)}', '{SqlText(tbNeutralImage.Text)}', " +
            $"'', " +
            $"'{SqlText(tbPart1Name.Text)}', '{SqlText(tbPart1Text.Text)}', '{SqlText(tbPart1Image.Text)}', " +
            $"'', " +
            $"'{SqlText(tbPart2Name.Text)}', '{SqlText(tbPart2Text.Text)}', '{SqlText(tbPart2Image.Text)}', " +
            $"'')";
        await Clipboard.SetTextAsync(sql);
        await DisplayAlertAsync("SQL", sql, "OK");
    });

    /// <summary>
    /// The pause flag stops the change handlers from marking the panel dirty while its fields are
    /// filled by code.
    /// </summary>
    void FillProcedureDetails() => Global.Safe(GetType().Name, async () =>
    {
        if(procedureDetailsChanged) SaveProcedureDetails();
        pauseProcedureUpdate = true;
        tbProcedureName.Text = procedure.procedureName;
        tbProcedureDescription.Text = procedure.procedureDescription;
        cbGlasses.IsChecked = tests.Count > 0 && tests[0].b_Axis >= 6;
        procedureDetailsChanged = false;
        pauseProcedureUpdate = false;
    });
    
    /// <summary>
    /// Saves edits still pending for curTest before filling the panel from the definition at
    /// curTest. Normal values are shown rounded to whole degrees.
    /// </summary>
    void FillTestDetails() => Global.Safe(GetType().Name, async () =>
    {
        if(testDetailsChanged) SaveTestDetails(curTest);
        pauseTestUpdate = true;
        lrom_t_dIDx.Text = $"{curTest + 1} of {tests.Count}";
        tbTestName.Text = tests[curTest].testName;
        tbTestDescription.Text = tests[curTest].testDescription;
        tbAbbreviation.Text = tests[curTest].testAbv;
        cbUnitA.SelectedIndex = tests[curTest].a_Axis % 3;
        cbInvertA.IsChecked = tests[curTest].a_Axis >= 3;
        cbUnitB.SelectedIndex = tests[curTest].b_Axis % 3;
        cbInvertB.IsChecked = tests[curTest].b_Axis % 6 >= 3;
        tbNeutralName.Text = tests[curTest].neutralName;
        tbNeutralText.Text = tests[curTest].neutralText;
        tbNeutralImage.Text = tests[curTest].neutralImgURL;
        tbPart1Name.Text = tests[curTest].part1Name;
        tbPart1Text.Text = tests[curTest].part1Text;
        tbPart1Image.Text = tests[curTest].part1ImgURL;
        tbPart1Normal.Text = normals[curTest][0].ToString("0");
        tbPart2Name.Text = tests[curTest].part2Name;
        tbPart2Text.Text = tests[curTest].part2Text;
        tbPart2Image.Text = tests[curTest].part2ImgURL;
        tbPart2Normal.Text = normals[curTest][1].ToString("0");
        testDetailsChanged = false;
        pauseTestUpdate = false;
    });

    void SaveProcedureDetails() => Global.Safe(GetType().Name, async () =>
    {
        procedure.procedureName = tbProcedureName.Text;
        procedure.procedureDescription = tbProcedureDescription.Text;
    });
    
    /// <summary>
    /// Writes the panel back into the given test's in-memory definition. The axis codes are packed
    /// from the unit, invert and glasses controls. A normal value is updated only if its text
    /// parses, so text that does not parse keeps the old value.
    /// </summary>
    void SaveTestDetails(int test) => Global.Safe(GetType().Name, async () =>
    {
        tests[test].testName = tbTestName.Text;
        tests[test].testDescription = tbTestDescription.Text;
        tests[test].testAbv = tbAbbreviation.Text;
        tests[test].a_Axis = (byte)(cbUnitA.SelectedIndex + (cbInvertA.IsChecked ? 3 : 0));
        tests[test].b_Axis = (byte)(cbUnitB.SelectedIndex + (cbInvertB.IsChecked ? 3 : 0) + (cbGlasses.IsChecked ? 6 : 0));
        tests[test].neutralName = tbNeutralName.Text;
        tests[test].neutralText = tbNeutralText.Text;
        tests[test].neutralImgURL = tbNeutralImage.Text;
        tests[test].part1Name = tbPart1Name.Text;
        tests[test].part1Text = tbPart1Text.Text;
        tests[test].part1ImgURL = tbPart1Image.Text;
        tests[test].part2Name = tbPart2Name.Text;
        tests[test].part2Text = tbPart2Text.Text;
        tests[test].part2ImgURL = tbPart2Image.Text;
        if (float.TryParse(tbPart1Normal.Text, out var a1)) normals[test][0] = a1;
        if (float.TryParse(tbPart2Normal.Text, out var a2)) normals[test][1] = a2;
    });

    /// <summary>
    /// Marks edits as pending unless the change came from FillProcedureDetails.
    /// </summary>
    void OnProcedureChanged(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        if (!pauseProcedureUpdate)
            procedureDetailsChanged = true;
    });

    void OnTestChanged(object sender, EventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        if (!pauseTestUpdate)
            testDetailsChanged = true;
    });

    // --- Dial Canvas Painting ---
    void OnDialPaintSurface(object sender, SKPaintSurfaceEventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        // Draws in a 500×500 design space that is scaled uniformly and centred. For example, an
        // 800×600 surface gives a scale of 1.2 and a horizontal offset of 100.
        if (tests == null || tests.Count == 0) return;
        var canvas = e.Surface.Canvas;
        canvas.Clear();
        var w = e.Info.Width;
        var h = e.Info.Height;
        if (w == 0 || h == 0) return;
        var scale = Math.Min(w, h) / 500f;
        canvas.Save();
        canvas.Translate((w - 500 * scale) / 2, (h - 500 * scale) / 2);
        canvas.Scale(scale);
        DrawDialBackground(canvas, 500, 500, 1f, 250, 250);
        // Flipped on every paint, so the disconnect text alternates colour from one frame to the
        // next while drawAltEnd is in the future.
        altDraw = !altDraw;
        using var redPaint = new SKPaint { Color = SKColors.Black, StrokeWidth = 2f, Style = SKPaintStyle.Stroke, IsAntialias = true };
        // These two circles, centred at (160, 285) and (340, 285), are the unit faces that
        // DrawTestOverlay draws its angle lines into.
        canvas.DrawOval(SKRect.Create(110, 235, 100, 100), redPaint);
        canvas.DrawOval(SKRect.Create(290, 235, 100, 100), redPaint);
        if (state == TestState.Zeroing)
            DrawZeroingOverlay(canvas, 500, 500, 1, 250, 250);
        else
            DrawTestOverlay(canvas, 500, 500, 1f, 1f, 250, 250);
        // The hub is drawn last so it covers where the needles meet. At (228, 228) and 44 wide,
        // its centre falls at the dial centre, (250, 250).
        DrawDialCenter(canvas, 228, 228, 44, 44);
        if (!BCon)
        {
            string txt = (tests[curTest].b_Axis > 5 ? "G" : "B") + " Unit Disconnected";
            using var paint = new SKPaint
            {
                Color = altDraw && DateTime.Now < drawAltEnd ? SKColors.Yellow : SKColors.Red,
                IsAntialias = true
            };
            DrawCentered(canvas, txt, 250, 250, CF.ROM_Warn, paint);
        }
        canvas.Restore();
    });

    /// <summary>
    /// In BLE mode this only shows the connection status. Over serial it draws the threshold lines
    /// and each locked axis's drift, keeps the largest drift seen, and decides the zeroing outcome.
    /// Because that decision is made here, zeroing moves forward only when the dial is repainted.
    /// </summary>
    void DrawZeroingOverlay(SKCanvas canvas, int w, int h, float sw, float cx, float cy)
    => Global.Safe(GetType().Name, async () =>
    {

        if (_useBLE)
        {
            var statusText = _romBle?.State switch
            {
                ROMBLE.ConnectionState.NotFound   => $"Searching for {ROMCalInterface.BLEDevice}…",
                ROMBLE.ConnectionState.Found        => "Device found…",
                ROMBLE.ConnectionState.Connecting   => "Connecting…",
                ROMBLE.ConnectionState.Initializing => "Initializing…",
                ROMBLE.ConnectionState.Zeroing      => "Zeroing device…",
                ROMBLE.ConnectionState.Disconnected => "Disconnected – reconnecting…",
                _                                   => "Please wait…",
            };
            using var font = new SKFont { Size = 30f * sw };
            using var paint = new SKPaint { Color = new SKColor(255, 140, 0), IsAntialias = true };
            DrawCentered(canvas, statusText, cx, cy, font, paint);
            return;
        }

        using var redPaint = new SKPaint { Color = SKColors.Red, StrokeWidth = 3f, Style = SKPaintStyle.Stroke, IsAntialias = true };
        // The red lines mark ±ZeroThresh on the scaled dial. The default 0.2 × 90 places them 18
        // degrees either side of north.
        canvas.DrawLine(cx, cy, PolarPoint(-ZeroThresh * ZeroScale, .775f, cx, cy, w, h).X, PolarPoint(-ZeroThresh * ZeroScale, .775f, cx, cy, w, h).Y, redPaint);
        canvas.DrawLine(cx, cy, PolarPoint(ZeroThresh * ZeroScale, .775f, cx, cy, w, h).X, PolarPoint(ZeroThresh * ZeroScale, .775f, cx, cy, w, h).Y, redPaint);
        using var orangePaint = new SKPaint { Color = new SKColor(255, 140, 0), StrokeWidth = 3f, Style = SKPaintStyle.Stroke, IsAntialias = true };
        for (int i = 0; i < 6; i++)
        {
            if (!float.IsNaN(angle[i]) && !float.IsNaN(angleLock[i]))
            {
                // Each axis's drift is drawn at its folded value × 90 degrees. maxZero keeps the
                // largest unfolded difference since the tally was last cleared.
                maxZero = Math.Max(maxZero, Math.Abs(angle[i] - angleLock[i]));
                var pt = PolarPoint(Norm(angle[i] - angleLock[i]) * ZeroScale, .775f, cx, cy, w, h);
                canvas.DrawLine(cx, cy, pt.X, pt.Y, orangePaint);
            }
        }
        var str = zeroDataCount.ToString() + " " + maxZero.ToString("0.000");
        using var orangeFont = new SKFont { Size = 32 * sw };
        using var orangeTextPaint = new SKPaint { Color = new SKColor(255, 140, 0), IsAntialias = true };
        var pt2 = PolarPoint(0, .825f, cx, cy, w, h);
        DrawCentered(canvas, str, pt2.X, pt2.Y, orangeFont, orangeTextPaint);
        // Too much drift restarts zeroing. Otherwise, once more than ZeroCounts records have been
        // counted, the locks are cleared, the device is switched to normal output, and the current
        // test is reset to Neutral.
        if (maxZero > ZeroThresh)
            Zero();
        else if (zeroDataCount > ZeroCounts)
        {
            zeroState = ZeroState.Done;
            state = TestState.Neutral;
            angleLock = new[] { float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN };
            RomWrite("o"); // Turn On Acceleration
            RomWrite("n"); // Normal data
            RomWrite("r0"); // Hack to get G to start
            OnResetClicked(this, EventArgs.Empty);
        }
    });

    /// <summary>
    /// Draws each unit's locked angle in blue and its live angle in black. It adds axis labels,
    /// lime arcs for the normal ranges, the live needle and its value, and, once every repetition
    /// of part 1 exists, their average as a translucent wedge.
    /// </summary>
    void DrawTestOverlay(SKCanvas canvas, int w, int h, float sw, float sh, float cx, float cy)
    => Global.Safe(GetType().Name, async () =>
    {
        using var blue = new SKPaint { Color = SKColors.Blue, StrokeWidth = 2 * sw, Style = SKPaintStyle.Stroke, IsAntialias = true };
        using var black = new SKPaint { Color = SKColors.Black, StrokeWidth = 2 * sw, Style = SKPaintStyle.Stroke, IsAntialias = true };
        var aUnitX = 160 * sw;
        var aUnitY = 285 * sh;
        var bUnitX = 340 * sw;
        var bUnitY = 285 * sh;
        var cirD = 100 * sw;
        var cirH = 100 * sh;
        if (!float.IsNaN(angleLock[0]))
        {
            var angPoint = PolarPoint(angleLock[0], 1, aUnitX, aUnitY, cirD, cirH);
            canvas.DrawLine(aUnitX, aUnitY, angPoint.X, angPoint.Y, blue);
        }
        if (!float.IsNaN(angleLock[1]))
        {
            var angPoint = PolarPoint(angleLock[1], 1, bUnitX, bUnitY, cirD, cirH);
            canvas.DrawLine(bUnitX, bUnitY, angPoint.X, angPoint.Y, blue);
        }
        var point = PolarPoint(angle[0], 1, aUnitX, aUnitY, cirD, cirH);
        canvas.DrawLine(aUnitX, aUnitY, point.X, point.Y, black);
        point = PolarPoint(angle[1], 1, bUnitX, bUnitY, cirD, cirH);
        canvas.DrawLine(bUnitX, bUnitY, point.X, point.Y, black);
        // draw unit labels
        using var labelFont = new SKFont { Size = 14 * sw, Embolden = true };
        using var labelPaint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        // Uses the same modulo-3 axis selection as ProcessLine: 0, 1 and 2 are labelled Roll,
        // Pitch and Yaw.
        var aUnit1 = tests[curTest].a_Axis % 3 == 0 ? "Roll" : tests[curTest].a_Axis % 3 == 1 ? "Pitch" : "Yaw";
        var aUnit2 = tests[curTest].b_Axis % 3 == 0 ? "Roll" : tests[curTest].b_Axis % 3 == 1 ? "Pitch" : "Yaw";
        DrawCentered(canvas, "A Unit", aUnitX, aUnitY - (14 * sw), labelFont, labelPaint);
        DrawCentered(canvas, aUnit1, aUnitX, aUnitY + (2 * sw), labelFont, labelPaint);
        DrawCentered(canvas, "Unit " + (tests[curTest].b_Axis > 5 ? "G" : "B"), bUnitX, bUnitY - (14 * sw), labelFont, labelPaint);
        DrawCentered(canvas, aUnit2, bUnitX, bUnitY + (2 * sw), labelFont, labelPaint);
        const float od = .0625f;
        const float id = .1f;
        using var lime = new SKPaint
        {
            Color = SKColors.Lime,
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };
        // The arcs start at -90, which is north in Skia's angle convention. Part 1's normal sweeps
        // counter-clockwise and part 2's clockwise, in a ring whose radius runs from 200 to 218.75
        // in design units.
        DrawRangeArc(canvas, w, h, od, id, -90, -normals[curTest][0], lime);
        DrawRangeArc(canvas, w, h, od, id, -90, normals[curTest][1], lime);
        // angle delta needle
        using var angleStroke = new SKFont { Size = 32 * sw };
        using var angleFill = new SKPaint { Color = new SKColor(255, 140, 0), StrokeWidth = 3f, Style = SKPaintStyle.Stroke, IsAntialias = true };
        point = PolarPoint(angleDelta, .775f, cx, cy, w, h);
        canvas.DrawLine(cx, cy, point.X, point.Y, angleFill);
        using var angleTextPaint = new SKPaint { Color = new SKColor(255, 140, 0), IsAntialias = true };
        var pt = PolarPoint(angleDelta, .825f, cx, cy, w, h);
        // The text's x follows the signed angle and its y follows the absolute angle, so a reading
        // of ±30 appears at the same height on its own side.
        var pt1 = PolarPoint(Math.Abs(angleDelta), .825f, cx, cy, w, h);
        DrawCentered(canvas, Math.Abs(angleDelta).ToString("0.0"), pt.X, pt1.Y, angleStroke, angleTextPaint);
        if (state != TestState.AllDone)
        {
            // The average is shown only when no part-1 repetition is NaN. The loop stops at the
            // first missing one.
            var avg = 0f;
            bool full = true;
            for (int rep = 0; rep < reps; rep++)
            {
                if (float.IsNaN(results[curTest, 0, rep]))
                {
                    full = false;
                    break;
                }
                avg += results[curTest, 0, rep];
            }
            if (full)
            {
                // Part-1 results are stored as positive magnitudes, so dividing by -reps places
                // the average on the part-1 side. For example, 40, 42 and 41 give 123 / -3 = -41.
                avg /= -reps;
                const float pd = .125f;
                using var greenFill = new SKPaint
                {
                    Color = new SKColor(0, 0, 255, 127),
                    Style = SKPaintStyle.Fill,
                    IsAntialias = true
                };
                DrawPie(canvas, w, h, pd, -90f, avg, greenFill);
                using var solidBlue = new SKPaint { Color = SKColors.Blue, StrokeWidth = 3f, Style = SKPaintStyle.Stroke, IsAntialias = true };
                var point2 = PolarPoint(avg, .775f, cx, cy, w, h);   
                canvas.DrawLine(cx, cy, point2.X, point2.Y, solidBlue);
                using var avgTextPaint = new SKPaint { Color = SKColors.Blue, IsAntialias = true };
                pt = PolarPoint(avg, .825f, cx, cy, w, h);
                pt1 = PolarPoint(Math.Abs(avg), .825f, cx, cy, w, h);
                DrawCentered(canvas, Math.Abs(avg).ToString("0.0"), pt.X, pt1.Y, angleStroke, avgTextPaint);
            }
        }
    });

    /// <summary>
    /// Fills the face with a radial gradient that fades to transparent at the rim. It adds a tick
    /// every 15 degrees, with larger ticks every 45, and labels the scale: ±1 drift in zeroing, or
    /// degrees otherwise.
    /// </summary>
    void DrawDialBackground(SKCanvas canvas, int w, int h, float sw, float cx, float cy)
    => Global.Safe(GetType().Name, async () =>
    {
        var radialR = Math.Min(w, h) / 2f;
        using var shader = SKShader.CreateRadialGradient(new SKPoint(cx, cy), radialR,
            new[] { SKColors.White, SKColors.White, new SKColor(240, 240, 240), new SKColor(200, 200, 200), new SKColor(0, 0, 0, 0) },
            new[] { 0f, 0.85f, 0.88f, 0.93f, 1f }, SKShaderTileMode.Clamp);
        using var bgPaint = new SKPaint { Shader = shader, IsAntialias = true };
        canvas.DrawCircle(cx, cy, radialR, bgPaint);
        float cirD = w / 2f;
        float cirH = h / 2f;
        using var tickPaint = new SKPaint { Color = SKColors.DarkGray, Style = SKPaintStyle.Fill, IsAntialias = true };
        // Each pass draws the major tick at angle and minor ticks at +15 and +30. The angles use
        // Skia's convention, with 0 at +x and positive turning clockwise on screen.
        for (float angle = 0; angle < 360; angle += 45)
        {
            DrawTick(canvas, angle, cx, cy, cirD, cirH, .8f, .75f, 1f, tickPaint);
            DrawTick(canvas, angle + 15, cx, cy, cirD, cirH, .8f, .775f, .5f, tickPaint);
            DrawTick(canvas, angle + 30, cx, cy, cirD, cirH, .8f, .775f, .5f, tickPaint);
        }
        using var font = new SKFont { Size = 16 * sw, Embolden = true };
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        if (state == TestState.Zeroing)
        {
            // The limit of 1.0001 lets the final step still run after float rounding builds up,
            // which gives 21 labels from -1.00 to 1.00.
            for (float val = -1f; val < 1.0001f; val += .1f)
            {
                var rad = ((val * ZeroScale) - ZeroScale) * Math.PI / 180;
                DrawCentered(canvas, Math.Abs(val).ToString("0.00"), (float)(cx + cirD * Math.Cos(rad) * .6), (float)(cy + cirH * Math.Sin(rad) * .6), font, paint);
            }
        }
        else
        {
            // Subtracting 90 matches PolarPoint's north-zero convention. Labels show magnitudes,
            // so -45 and 45 both read "45", and the bottom label reads 180.
            for (float val = -180f; val < 180f; val += 45)
            {
                var rad = (val - ZeroScale) * Math.PI / 180;
                DrawCentered(canvas, Math.Abs(val).ToString("0"), (float)(cx + cirD * Math.Cos(rad) * .6), (float)(cy + cirH * Math.Sin(rad) * .6), font, paint);
            }
        }
    });

    /// <summary>
    /// Fills a thin triangle. Its two outer corners lie at f ± halfDeg on the outerR radius
    /// fraction, and its point lies at f on innerR, so the tick points inward.
    /// </summary>
    static void DrawTick(SKCanvas canvas, float f,
        float cx, float cy, float hw, float hh,
        float outerR, float innerR, float halfDeg, SKPaint paint)
        => Global.Safe("ROMTestPage", async () =>
    {
        const float deg = (float)(Math.PI / 180.0);
        using var builder = new SKPathBuilder();
        builder.MoveTo(cx + hw * MathF.Cos((f - halfDeg) * deg) * outerR,
            cy + hh * MathF.Sin((f - halfDeg) * deg) * outerR); // vertex A
        builder.LineTo(cx + hw * MathF.Cos((f + halfDeg) * deg) * outerR,
            cy + hh * MathF.Sin((f + halfDeg) * deg) * outerR); // vertex B
        builder.LineTo(cx + hw * MathF.Cos(f * deg) * innerR,
            cy + hh * MathF.Sin(f * deg) * innerR); // vertex C
        builder.Close();
        canvas.DrawPath(builder.Detach(), paint);
    });
    
    static void DrawDialCenter(SKCanvas canvas, int x, int y, int w, int h)
        => Global.Safe("ROMTestPage", async () =>
    {
        var cx = (float)x + w / 2f;
        var cy = (float)y + h / 2f;
        var r = Math.Min(w, h) / 2f;
        using var shader = SKShader.CreateRadialGradient(
            new SKPoint(cx, cy), r,
            new[]
            {
                new SKColor(180, 180, 180), // highlight
                new SKColor(180, 180, 180), // highlight   
                new SKColor(100, 100, 100), // shadow
                new SKColor(160, 160, 160), // ring
            },
            new[] { 0f, 0.07f, 0.15f, 1f }, SKShaderTileMode.Clamp);
        using var paint = new SKPaint { Shader = shader, IsAntialias = true };
        canvas.DrawCircle(cx, cy, r, paint);
    });
    
    /// <summary>
    /// Builds a closed ring segment: it follows the outer oval forward, then comes back along the
    /// inner oval. od and id are inset fractions of the canvas, and a sweep of zero draws nothing.
    /// </summary>
    static void DrawRangeArc(SKCanvas canvas, int w, int h, float od, float id, float startAngle, float sweepAngle, SKPaint paint)
        => Global.Safe(nameof(ROMTestPage), async () =>
    {
        if (sweepAngle == 0) return;
        var outerRect = SKRect.Create(w * od, h * od, w * (1 - 2 * od), h * (1 - 2 * od));
        var innerRect = SKRect.Create(w * id, h * id, w * (1 - 2 * id), h * (1 - 2 * id));
        using var path = new SKPathBuilder();
        path.AddArc(outerRect, startAngle, sweepAngle);
        path.ArcTo(innerRect, startAngle + sweepAngle, -sweepAngle, false);
        path.Close();
        canvas.DrawPath(path.Detach(), paint);
    });
    
    /// <summary>
    /// Builds a wedge from the canvas centre along an oval inset by pd on each side. A sweep of
    /// zero draws nothing.
    /// </summary>
    static void DrawPie(SKCanvas canvas, int w, int h, float pd, float startAngle, float sweepAngle, SKPaint paint)
        => Global.Safe("ROMTestPage", async () =>
    {
        if (sweepAngle == 0) return;
        var rect = SKRect.Create(w * pd, h * pd, w * (1 - 2 * pd), h * (1 - 2 * pd));
        using var path = new SKPathBuilder();
        path.MoveTo(w / 2f, h / 2f);
        path.ArcTo(rect, startAngle, sweepAngle, false);
        path.Close();
        canvas.DrawPath(path.Detach(), paint);
    });

    // Converts angle in degrees (0 = north, clockwise, negative = counter-clockwise) + radius fraction
    // into an absolute pixel point.
    static SKPoint PolarPoint(float angleDeg, float radius, float cx, float cy, float canvasW, float canvasH)
    {
        // Subtracting 90 degrees turns the north-zero, clockwise convention into trigonometric
        // radians. For example, 90 gives 0 radians, a point straight to the right of (cx, cy) at
        // radius × canvasW / 2.
        var rad = (angleDeg - 90) * Math.PI / 180.0;
        return new SKPoint(
            (float)(Math.Cos(rad) * radius * canvasW / 2) + cx,
            (float)(Math.Sin(rad) * radius * canvasH / 2) + cy);
    }

    static void DrawCentered(SKCanvas canvas, string text, float cx, float cy, SKFont font, SKPaint paint)
        => Global.Safe("ROMTestPage", async () =>
    {
        // Centres the text on both axes using its measured ink bounds, not the baseline, so labels
        // sit on their anchor point.
        font.MeasureText(text, out var bounds);
        canvas.DrawText(text, cx - (bounds.Left + bounds.Right) / 2f, cy - (bounds.Top + bounds.Bottom) / 2f, SKTextAlign.Left, font, paint);
    });

    // --- Results Canvas Painting ---
    void OnResultsPaintSurface(object sender, SKPaintSurfaceEventArgs e) => Global.Safe(GetType().Name, async () =>
    {
        // Lays out one block per test: a label row with the two part names, then one circle per
        // repetition in each half of the canvas. Filled circles show results. NaN and -1 stay
        // white, and a part with a normal of 0 shows N/A.
        if (tests == null || tests.Count == 0) return;
        var canvas = e.Surface.Canvas;
        canvas.Clear();
        int w = e.Info.Width;
        int h = e.Info.Height;
        if (w == 0 || h == 0) return;
        // Circle height is the canvas height divided by three rows per test, held between 16 and
        // 50. For example, 600 px with 4 tests gives 600 / 12 = 50.
        var ht = Math.Max(16, Math.Min(50, h / Math.Max(1, tests.Count * 3)));
        const int xPad = 4;
        const int midGap = 20;
        int colW = (w - midGap) / 2;
        using var labelFont = new SKFont { Size = Math.Max(10f, ht * 0.38f) };
        using var labelPaint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        float rowH = Math.Abs(labelFont.Metrics.Ascent) + labelFont.Metrics.Descent;
        using var dividerPaint = new SKPaint { Color = SKColors.Black, StrokeWidth = 1, Style = SKPaintStyle.Stroke };
        canvas.DrawLine(w / 2f, 0, w / 2f, h, dividerPaint);
        for (int t = 0; t < tests.Count; t++)
        {
            float top = t * (ht + xPad + rowH);
            DrawCentered(canvas, tests[t].part1Name, colW / 2f, top + rowH / 2, labelFont, labelPaint);
            DrawCentered(canvas, tests[t].part2Name, colW + midGap + colW / 2f, top + rowH / 2, labelFont, labelPaint);
            for (int col = 0; col < 2; col++)
            {
                if (reps > 1)
                    for (int rep = 0; rep < reps; rep++)
                    {
                        // Splits the column, less padding, into 2 × reps slots and puts each
                        // circle in an odd slot. With colW = 150 and 3 repetitions, the slot width
                        // is 146 / 6 ≈ 24.3, so the centres fall near 26, 75 and 124.
                        float cellX = col * (colW + midGap) + (float)(colW - xPad) / (2 * reps) * (rep * 2 + 1) + xPad / 2f;
                        float cy = top + xPad / 2f + rowH + ht / 2f;
                        bool empty = float.IsNaN(results[t, col, rep]) || results[t, col, rep] == -1;
                        using var cc = new SKPaint { Color = empty ? SKColors.White : SKColors.Lime, Style = SKPaintStyle.Fill };
                        canvas.DrawCircle(cellX, cy, ht / 2f, cc);
                        // The circle is drawn before this check, so a part that is not tested
                        // still shows a white cell, with N/A in place of a value.
                        if (normals[t][col] == 0)
                        {
                            DrawCentered(canvas, "N/A", cellX, cy, labelFont, labelPaint);
                            continue;
                        }
                        if (!empty) DrawCentered(canvas, results[t, col, rep].ToString("0.0"), cellX, cy, labelFont, labelPaint);
                    }
                else
                {
                    float cellX = col * (colW + midGap) + colW / 2f;
                    float cy = top + xPad / 2f + rowH + ht / 2f;
                    bool empty = float.IsNaN(results[t, col, 0]) || results[t, col, 0] == -1;
                    using var cc = new SKPaint { Color = empty ? SKColors.White : SKColors.Lime, Style = SKPaintStyle.Fill };
                    canvas.DrawCircle(cellX, cy, ht / 2f, cc);
                    if (normals[t][col] == 0)
                    {
                        DrawCentered(canvas, "N/A", cellX, cy, labelFont, labelPaint);
                        continue;
                    }
                    if (!empty) DrawCentered(canvas, results[t, col, 0].ToString("0.0"), cellX, cy, labelFont, labelPaint);
                }
            }
        }
    });
}
