/*
 * Declares the macOS libSystem calls a serial port needs: open and close, raw read and write,
 * termios get and set with speed, and fcntl. Each import sets SetLastError, so after a -1 result
 * errno can be read through Marshal.GetLastWin32Error.
 */
using System.Runtime.InteropServices;

namespace PelriVan;

internal static class PosixSerial
{
    private const string LibSystem = "/usr/lib/libSystem.B.dylib";

    // O_RDWR | O_NONBLOCK | O_NOCTTY
    public const int OpenFlags = 131078;
    /// <summary>
    /// This is the same non-blocking bit that OpenFlags contains. F_GETFL and F_SETFL are the fcntl
    /// commands that read and replace the descriptor's status flags.
    /// </summary>
    public const int O_NONBLOCK = 0x4;
    public const int F_GETFL = 3;
    public const int F_SETFL = 4;
    public const int TCSANOW = 0;

    [DllImport(LibSystem, EntryPoint = "open", SetLastError = true)]
    public static extern int Open(string pathname, int flags);

    [DllImport(LibSystem, EntryPoint = "close", SetLastError = true)]
    public static extern int Close(int fd);

    [DllImport(LibSystem, EntryPoint = "read", SetLastError = true)]
    public static extern nint Read(int fd, byte[] buf, nuint count);

    [DllImport(LibSystem, EntryPoint = "write", SetLastError = true)]
    public static extern nint Write(int fd, byte[] buf, nuint count);

    [DllImport(LibSystem, EntryPoint = "tcgetattr", SetLastError = true)]
    public static extern int TcGetAttr(int fd, ref Termios termios);

    [DllImport(LibSystem, EntryPoint = "tcsetattr", SetLastError = true)]
    public static extern int TcSetAttr(int fd, int optional_actions, ref Termios termios);

    [DllImport(LibSystem, EntryPoint = "cfsetspeed", SetLastError = true)]
    public static extern int CfSetSpeed(ref Termios termios, ulong speed);

    [DllImport(LibSystem, EntryPoint = "fcntl", SetLastError = true)]
    internal static extern int Fcntl(int fd, int cmd, int arg);

    /// <summary>
    /// The three termios calls fill or read this struct by reference, so its field order and 64-bit
    /// widths must match the native layout. c_cc must stay exactly 20 bytes so the marshaller
    /// copies it inline.
    /// </summary>
    public struct Termios
    {
        public ulong c_iflag;
        public ulong c_oflag;
        public ulong c_cflag;
        public ulong c_lflag;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] c_cc;

        public ulong c_ispeed;
        public ulong c_ospeed;
    }
}
