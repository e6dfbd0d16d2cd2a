// Device stand-in: a thermal scanner on a serial line, speaking the line protocol the program's
// Scanner, C5ScanPage and NCMPage read. "press" sends T (the button). G after a press sends
// Power/Reference/Ambient and then one sample line ("<16 hex>, LLLL RRRR") every Interval ms along the
// profile's spine; a G with no press since the last pass is left unanswered, so the program ends the
// scan. F streams NCM lines (D + left, ambient, right, reference counts) until the next press.
// Counts are worked out from the profile's temperatures with the calibration the program holds for
// the unit, so the program's own conversion turns them back into those temperatures.

namespace Devices;

sealed class ScannerDevice(Pty pty) : Device(pty)
{
    // Calibration the program holds for this unit: scale factors sf[0], sf[2], offsets os[0..2].
    int sf0 = 1000, sf2 = 1000, os0, os1, os2;
    int reference = 0x100;
    double ambient = 22, power = 3.3, spacing = 5 / 32.0, length = -1;
    double ncmLeft = 33, ncmRight = 33;
    readonly List<(double Cm, double Left, double Right)> spine = [];
    bool armed, ncm;
    int sample = -1;

    protected override void Reset()
    {
        spine.Clear();
        length = -1;
    }

    protected override bool Set(string key, double[] v)
    {
        switch (key, v.Length)
        {
            case ("calibration", 5): (sf0, sf2, os0, os1, os2) = ((int)v[0], (int)v[1], (int)v[2], (int)v[3], (int)v[4]); break;
            case ("reference", 1): reference = (int)v[0]; break;
            case ("ambient", 1): ambient = v[0]; break;
            case ("power", 1): power = v[0]; break;
            case ("interval", 1): Interval = (int)v[0]; break;
            case ("spacing", 1): spacing = v[0]; break;
            case ("length", 1): length = v[0]; break;
            case ("point", 3): spine.Add((v[0], v[1], v[2])); spine.Sort(); break;
            case ("ncm", 2): (ncmLeft, ncmRight) = (v[0], v[1]); break;
            default: return false;
        }
        return true;
    }

    protected override void Press()
    {
        ncm = false;
        armed = true;
        Send("T");
        Log("press");
    }

    public override void Received(char c)
    {
        lock (gate)
        {
            if (c == 'G' && armed && sample < 0)
            {
                armed = false;
                sample = 0;
                Send($"Power = {PowerCount():X4}");
                Send($"Reference = {reference:X4}");
                Send($"Ambient = {AmbientCount():X4}");
                Log($"< G: scan of {Samples()} samples");
            }
            else if (c == 'F')
            {
                ncm = true;
                Send($"Power = {PowerCount():X4}");
                Log("< F: NCM");
            }
            else
                Log("< " + c switch { 'G' => "G (no press since the last pass: no answer)", '\n' => "\\n", '\r' => "\\r", _ => c.ToString() });
        }
    }

    public override void Tick()
    {
        lock (gate)
        {
            if (sample >= 0)
            {
                if (sample < Samples())
                {
                    var (left, right) = At(sample * spacing);
                    Send($"{sample:X16}, {Count(left, sf0, os0):X4} {Count(right, sf2, os2):X4}");
                    sample++;
                }
                else
                {
                    Log($"scan sent: {sample} samples");
                    sample = -1;
                }
            }
            else if (ncm)
                Send($"D{Count(ncmLeft, sf0, os0):X4}{AmbientCount():X4}{Count(ncmRight, sf2, os2):X4}{reference:X4}");
        }
    }

    int Samples() => (int)Math.Floor((length >= 0 ? length : spine.Count > 0 ? spine[^1].Cm : 0) / spacing + 1e-9) + 1;

    /// <summary>Left and right temperatures at a distance along the spine (straight lines between points).</summary>
    (double, double) At(double cm)
    {
        if (spine.Count == 0) return (ambient, ambient);
        if (cm <= spine[0].Cm) return (spine[0].Left, spine[0].Right);
        for (int i = 1; i < spine.Count; i++)
            if (cm <= spine[i].Cm)
            {
                var (a, b) = (spine[i - 1], spine[i]);
                double f = (cm - a.Cm) / (b.Cm - a.Cm);
                return (a.Left + f * (b.Left - a.Left), a.Right + f * (b.Right - a.Right));
            }
        return (spine[^1].Left, spine[^1].Right);
    }

    // The program's scale: counts = (°C · 9/5 + 32) · 40.96, i.e. Fahrenheit times 40.96.
    static double Scale(double celsius) => (celsius * 9 / 5 + 32) * 40.96;

    int PowerCount() => Clamp(power * 4096 / 6.6);

    // Program: ambient term = ((A − ref)/2 − 204.8)·10 + os[1]; shown ambient = ((term + 2048)/40.96 − 32)·5/9.
    int AmbientCount() => Clamp(reference + 2 * ((Scale(ambient) - 2048 - os1) / 10 + 204.8));

    float AmbientTerm() => ((AmbientCount() - (float)reference) / 2 - 204.8f) * 10 + os1;

    // Program: T = ((S + ambient term + 1024)/40.96 − 32)·5/9 with S = (L − ref)/2 · 1000/sf + 1024 + os.
    int Count(double celsius, int sf, int os) =>
        Clamp(reference + 2 * (Scale(celsius) - 1024 - AmbientTerm() - 1024 - os) * sf / 1000);

    static int Clamp(double count) => (int)Math.Clamp(Math.Round(count), 0, 0xFFFF);
}
