// Device stand-in: a range-of-motion sensor (units A and B, roll/pitch/yaw each) on a serial line,
// speaking the line protocol ROMTestPage reads. "press" sends X (the button). Each g keeps the
// stream alive for a second: "D a1 a2 a3 b1 b2 b3" every Interval ms with the angles last set, led by
// "Z-" or "Z+" (not zeroed / zeroed) and "Acc: ON|OFF" after an n. u toggles and o turns on
// acceleration (o also marks the unit zeroed), z resets it ("A Unit"), r0..r5 select a register and
// answer with a main data record "Acc <six angles> <register>".
using System.Globalization;

namespace Devices;

sealed class RomDevice : Device
{
    readonly double[] angles = new double[6];
    bool acc, zeroed, announce, register;
    DateTime aliveUntil;

    public RomDevice(Pty pty) : base(pty) => Interval = 50;

    protected override bool Set(string key, double[] v)
    {
        switch (key, v.Length)
        {
            case ("angles", 6): v.CopyTo(angles, 0); break;
            case ("interval", 1): Interval = (int)v[0]; break;
            case ("zeroed", 1): acc = zeroed = v[0] != 0; break;
            default: return false;
        }
        return true;
    }

    protected override void Press()
    {
        Send("X");
        Log("press");
    }

    public override void Received(char c)
    {
        lock (gate)
        {
            if (register && c is >= '0' and <= '5')
            {
                Send($"Acc {Angles()} {c}");
                aliveUntil = DateTime.Now.AddSeconds(1);
                Log("< r" + c);
                register = false;
                return;
            }
            register = c == 'r';
            switch (c)
            {
                case 'n': announce = true; break;
                case 'g': aliveUntil = DateTime.Now.AddSeconds(1); break;
                case 'u': acc = !acc; Send(Acc()); break;
                case 'o': acc = zeroed = true; Send(Acc()); break;
                case 'z': acc = zeroed = false; Send("A Unit"); break;
                case 'r': return;
            }
            // g comes with every record, so it is not shown.
            if (c != 'g')
                Log("< " + c);
        }
    }

    public override void Tick()
    {
        lock (gate)
        {
            if (DateTime.Now > aliveUntil) return;
            if (announce)
            {
                Send(zeroed ? "Z+" : "Z-");
                Send(Acc());
                announce = false;
            }
            Send("D " + Angles());
        }
    }

    string Acc() => acc ? "Acc: ON" : "Acc: OFF";

    string Angles() => string.Join(" ", angles.Select(a => a.ToString("0.00", CultureInfo.InvariantCulture)));
}
