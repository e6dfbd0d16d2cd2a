// Device stand-in: what both stand-in devices share. Each reads its profile and the commands typed
// on standard input as lines of one form ("key values..."); "press" presses the device's button,
// "send TEXT" sends one raw line, "wait MS" pauses (for scripts), "load FILE" reads a profile.
using System.Globalization;

namespace Devices;

abstract class Device(Pty pty)
{
    protected readonly object gate = new();
    public int Interval { get; protected set; } = 20;

    /// <summary>One byte the program sent.</summary>
    public abstract void Received(char c);

    /// <summary>Runs every Interval milliseconds: sends the next streamed line, if any.</summary>
    public abstract void Tick();

    protected abstract void Press();

    /// <summary>Applies one profile line; false when the key is unknown.</summary>
    protected abstract bool Set(string key, double[] values);

    protected virtual void Reset() { }

    protected void Send(string line) => pty.Write(line + "\n");

    protected static void Log(string text) => Console.WriteLine(text);

    public void Load(string file)
    {
        lock (gate)
            Reset();
        foreach (var line in File.ReadLines(file))
            Command(line);
    }

    public void Command(string line)
    {
        var text = line.Split('#')[0].Trim();
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        switch (words[0])
        {
            case "wait": Thread.Sleep(int.Parse(words[1])); return;
            case "load": Load(text[5..].Trim()); return;
        }
        lock (gate)
        {
            if (words[0] == "press")
                Press();
            else if (words[0] == "send")
                Send(text[4..].Trim());
            else
            {
                double[] values;
                try { values = words[1..].Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray(); }
                catch (FormatException) { values = []; }
                if (!Set(words[0], values))
                    Console.Error.WriteLine("unknown or bad line: " + line);
            }
        }
    }
}
