// Device stand-in: the pseudo-terminal a stand-in device sits on (libc posix_openpt, grantpt,
// unlockpt, ptsname_r, raw termios). The device reads and writes the master side; the program opens
// SlavePath as its serial port. The stand-in keeps the slave open itself, so the terminal stays raw
// and the master never reads end-of-file while the program has the port closed.
using System.Runtime.InteropServices;
using System.Text;

namespace Devices;

sealed class Pty
{
    const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800, F_GETFL = 3, F_SETFL = 4, EAGAIN = 11;

    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int ptsname_r(int fd, byte[] buf, nint len);
    [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] static extern int fcntl(int fd, int cmd, int arg);
    [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
    [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int when, byte[] termios);
    [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buf, nint count);
    [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buf, nint count);

    readonly int master;
    readonly object writing = new();
    public string SlavePath { get; }

    public Pty()
    {
        master = Check(posix_openpt(O_RDWR | O_NOCTTY), "posix_openpt");
        Check(grantpt(master), "grantpt");
        Check(unlockpt(master), "unlockpt");
        var name = new byte[256];
        Check(ptsname_r(master, name, name.Length), "ptsname_r");
        SlavePath = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
        int slave = Check(open(SlavePath, O_RDWR | O_NOCTTY), "open " + SlavePath);
        // Raw mode (no echo, no line editing, no CR/LF mapping), as a serial line.
        var termios = new byte[256];
        Check(tcgetattr(slave, termios), "tcgetattr");
        cfmakeraw(termios);
        Check(tcsetattr(slave, 0, termios), "tcsetattr");
        // A full input queue (the program not reading) drops what the device sends, as a wire does.
        Check(fcntl(master, F_SETFL, Check(fcntl(master, F_GETFL, 0), "fcntl") | O_NONBLOCK), "fcntl");
    }

    static int Check(int result, string call) =>
        result >= 0 ? result : throw new IOException($"{call} failed (errno {Marshal.GetLastPInvokeError()})");

    /// <summary>Waits for bytes from the program; returns how many were read into buffer.</summary>
    public int Read(byte[] buffer)
    {
        while (true)
        {
            nint n = read(master, buffer, buffer.Length);
            if (n > 0) return (int)n;
            if (n < 0 && Marshal.GetLastPInvokeError() != EAGAIN)
                throw new IOException($"read failed (errno {Marshal.GetLastPInvokeError()})");
            Thread.Sleep(2);
        }
    }

    public void Write(string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        lock (writing)
            write(master, bytes, bytes.Length);
    }
}
