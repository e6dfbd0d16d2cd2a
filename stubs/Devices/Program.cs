// Device stand-in: serves a stand-in scanner or ROM sensor on a pseudo-terminal until "quit".
//   Devices scanner|rom PROFILE [--link PATH]
// Prints the terminal's path (and links PATH to it), then what the program sends; the profile's lines
// and the lines typed on standard input drive the device (see README.md).
using Devices;

if (args.Length < 2 || args[0] is not ("scanner" or "rom"))
{
    Console.Error.WriteLine("usage: Devices scanner|rom PROFILE [--link PATH]");
    return 2;
}
var pty = new Pty();
Device device = args[0] == "scanner" ? new ScannerDevice(pty) : new RomDevice(pty);
device.Load(args[1]);

int linkAt = Array.IndexOf(args, "--link");
string? link = linkAt >= 0 && linkAt + 1 < args.Length ? args[linkAt + 1] : null;
if (link != null)
{
    File.Delete(link);
    File.CreateSymbolicLink(link, pty.SlavePath);
}
Console.WriteLine(pty.SlavePath);

new Thread(() =>
{
    var buffer = new byte[256];
    while (true)
    {
        int n = pty.Read(buffer);
        for (int i = 0; i < n; i++)
            device.Received((char)buffer[i]);
    }
}) { IsBackground = true }.Start();

new Thread(() =>
{
    while (true)
    {
        device.Tick();
        Thread.Sleep(device.Interval);
    }
}) { IsBackground = true }.Start();

// Without standard input (end of file) the device goes on serving until it is stopped.
string? line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
    device.Command(line);
if (line == null)
    Thread.Sleep(Timeout.Infinite);
if (link != null)
    File.Delete(link);
return 0;
