// Stand-in for the RJCP.SerialPortStream package (not served here): only the members the program
// calls, handed on to System.IO.Ports.SerialPort. The program names ports "COMn"; the setting
// PELRIVAN_SERIAL_PORTS ("COM7=/dev/pts/3;COM8=/tmp/ttyScanner") maps such names onto this
// machine's devices (e.g. a device stand-in's pseudo-terminal), and those ports are listed first.
using System.IO.Ports;

namespace RJCP.IO.Ports;

public class PortDescription(string port, string description)
{
    public string Port { get; } = port;
    public string Description { get; } = description;
}

public class SerialPortStream : IDisposable
{
    readonly SerialPort port;

    public SerialPortStream() => port = new SerialPort();

    public SerialPortStream(string port, int baud) => this.port = new SerialPort(Device(port), baud);

    static Dictionary<string, string> Mapped() =>
        (Environment.GetEnvironmentVariable("PELRIVAN_SERIAL_PORTS") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(e => e.Split('=', 2, StringSplitOptions.TrimEntries))
            .Where(kv => kv.Length == 2)
            .ToDictionary(kv => kv[0], kv => kv[1], StringComparer.OrdinalIgnoreCase);

    static string Device(string name) => Mapped().TryGetValue(name, out var device) ? device : name;

    public PortDescription[] GetPortDescriptions() =>
        Mapped().Select(kv => new PortDescription(kv.Key, kv.Value))
            .Concat(SerialPort.GetPortNames().Select(n => new PortDescription(n, "Serial port")))
            .ToArray();

    public bool IsOpen => port.IsOpen;

    public void Open() => port.Open();

    public void Close() => port.Close();

    public void DiscardInBuffer() => port.DiscardInBuffer();

    public string ReadExisting() => port.ReadExisting();

    public void Write(string text) => port.Write(text);

    public void Dispose() => port.Dispose();
}
