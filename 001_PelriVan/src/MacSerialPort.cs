using System.Runtime.InteropServices;

namespace PelriVan;

public class MacSerialPort
{
    // Mac Serial Control Constants
    private const ulong CSIZE = 0x00000300;
    /// <summary>
    /// CS8 has the same bits as CSIZE, so clearing CSIZE and then setting CS8 gives 8 data bits.
    /// </summary>
    private const ulong CS8 = 0x00000300;
    private const ulong CSTOPB = 0x00000400;
    private const ulong CREAD = 0x00000800;
    private const ulong PARENB = 0x00001000;
    private const ulong PARODD = 0x00002000;
    private const ulong CLOCAL = 0x00008000;

    // Mac Index Constants for c_cc array
    private const int VMIN = 16;
    private const int VTIME = 17;

    /// <summary>
    /// -1 marks the port as closed; IsOpen and every other member rely on this.
    /// </summary>
    private int _fd = -1;

    public bool IsOpen => _fd != -1;

    /// <summary>
    /// Purpose: Open the serial port
    /// Date: 03/05/26
    /// </summary>
    public void Open(string portName, uint baudRate)
    {
        // Updated open flags to include Mac non-blocking constant
        _fd = PosixSerial.Open(portName, PosixSerial.OpenFlags);

        // The descriptor is negative only when open fails, so no cleanup is needed before throwing
        // here.
        if (_fd < 0)
        {
            int error = Marshal.GetLastWin32Error();
            throw new Exception($"Failed to open {portName}: errno {error}");
        }

        // Remove O_NONBLOCK to let the hardware buffers fill naturally
        int flags = PosixSerial.Fcntl(_fd, PosixSerial.F_GETFL, 0);
        // O_NONBLOCK is needed only during open, so it can't hang waiting for a carrier line;
        // reads after this block up to the VTIME limit.
        PosixSerial.Fcntl(_fd, PosixSerial.F_SETFL, flags & ~PosixSerial.O_NONBLOCK);

        // Get current settings
        PosixSerial.Termios tty = new PosixSerial.Termios { c_cc = new byte[20] };

        if (PosixSerial.TcGetAttr(_fd, ref tty) < 0)
        {
            // The descriptor is closed and reset before throwing, so a failed Open leaves IsOpen
            // false.
            PosixSerial.Close(_fd); _fd = -1;
            throw new Exception("Failed to get terminal attributes.");
        }

        // 1. CLEAR and SET C-Flags (Hardware)
        tty.c_cflag &= ~(CSIZE | PARENB | PARODD | CSTOPB);
        tty.c_cflag |= (CS8 | CREAD | CLOCAL);

        // 2. TOTAL RAW MODE (No inverting, no echoing)
        tty.c_iflag = 0;
        tty.c_oflag = 0;
        tty.c_lflag = 0;

        // 3. TIMEOUTS: Blocking mode on Mac
        tty.c_cc[VMIN] = 0;    // Return as soon as any data is available
        // VTIME counts tenths of a second; with VMIN at 0 a read returns what it has, or 0 bytes
        // after 0.1 s of silence.
        tty.c_cc[VTIME] = 1;   // Wait 100ms for data before timing out

        // Set Standard Speed
        PosixSerial.CfSetSpeed(ref tty, baudRate);

        if (PosixSerial.TcSetAttr(_fd, PosixSerial.TCSANOW, ref tty) < 0)
        {
            PosixSerial.Close(_fd); _fd = -1;
            throw new Exception("Failed to apply terminal attributes.");
        }
    }    // sub Open

    /// <summary>
    /// Purpose: Read the serial port
    /// Date: 04/05/26
    /// </summary>
    public int Read(byte[] buffer, int count)
    {
        if (!IsOpen) throw new InvalidOperationException("Port is closed.");

        IntPtr ptr = PosixSerial.Read(_fd, buffer, (nuint)count);
        // Error 35 means no data yet and is reported as 0 bytes; any other error is returned as
        // -1.
        if (ptr < 0)
        {
            if (Marshal.GetLastWin32Error() == 35) return 0; // EAGAIN
            return -1;
        }
        return (int)ptr;
    }    // function Read

    /// <summary>
    /// Purpose: Write the serial port
    /// Date: 05/05/26
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    public void Write(byte[] buffer)
    {
        if (!IsOpen) throw new InvalidOperationException("Port is closed.");
        // The number of bytes written isn't checked, so part of the buffer may go unsent.
        PosixSerial.Write(_fd, buffer, (nuint)buffer.Length);
    }    // sub Write

    /// <summary>
    /// Purpose: Close the serial port
    /// Date: 05/05/26
    /// </summary>
    public void Close()
    {
        if (IsOpen)
        {
            PosixSerial.Close(_fd);
            _fd = -1;
        }
    }    // sub Close
}    // class MacSerialPort
