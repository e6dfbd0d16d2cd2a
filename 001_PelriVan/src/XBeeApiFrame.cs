using System.Text;

namespace PelriVan;

/// <summary>
/// XBee API2 framing helpers: 0x7E envelope, optional escaping (API mode 2),
/// and checksum. Pure functions over byte buffers so they are unit-testable
/// without hardware.
/// </summary>
public static class XBeeApiFrame
{
    public const byte StartDelimiter = 0x7E;
    public const byte EscapeByte = 0x7D;
    private const byte Xon = 0x11;
    private const byte Xoff = 0x13;

    // API identifiers we use.
    public const byte TypeLocalAtCommand       = 0x08;
    public const byte TypeAtCommandResponse    = 0x88;
    public const byte TypeBleUnlockRequest     = 0x2C;
    public const byte TypeBleUnlockResponse    = 0xAC;
    public const byte TypeUserDataRelay        = 0x2D;
    public const byte TypeUserDataRelayOutput  = 0x8D;

    // Interface ids for User Data Relay (0x2D).
    public const byte InterfaceSerial          = 0x00;
    public const byte InterfaceBle             = 0x01;
    public const byte InterfaceMicroPython     = 0x02;

    /// <summary>
    /// Wrap an already-built API frame-data buffer (frame type + payload, NO
    /// length/checksum - this method adds those) in the 0x7E envelope.
    /// </summary>
    public static byte[] Build(ReadOnlySpan<byte> frameData, bool escaped = false)
    {
        // Checksum is 0xFF minus the low byte of the sum of frame-data only, leaving out the
        // delimiter and length; e.g. data 08 01 4E 49 sums to 0xA0, giving checksum 0x5F.
        int sum = 0;
        foreach (byte b in frameData) sum += b;
        byte checksum = (byte)(0xFF - (sum & 0xFF));

        // Length counts the unescaped frame-data bytes, so escape bytes added later never change
        // it.
        int len = frameData.Length;
        // Capacity is enough for the unescaped case: delimiter, two length bytes, data and
        // checksum; escaping can grow it further.
        var outp = new List<byte>(frameData.Length + 5)
        {
            // Start delimiter is NEVER escaped, per API spec.
            StartDelimiter
        };
        // The length is big-endian, and in mode 2 its bytes and the checksum are escaped along
        // with the data.
        AppendMaybeEscaped(outp, (byte)((len >> 8) & 0xFF), escaped);
        AppendMaybeEscaped(outp, (byte)(len & 0xFF), escaped);
        foreach (byte b in frameData) AppendMaybeEscaped(outp, b, escaped);
        AppendMaybeEscaped(outp, checksum, escaped);
        return outp.ToArray();
    }

    /// <summary>
    /// Frame-data (type + payload, no framing) for a Local AT Command (0x08).
    /// </summary>
    public static byte[] BuildLocalAtCommandData(byte frameId, string atCommand, ReadOnlySpan<byte> parameter = default)
    {
        // The command is cast one char per byte, so it must be two ASCII letters, for example
        // "NI".
        if (atCommand is null || atCommand.Length != 2)
            throw new ArgumentException("AT command must be exactly 2 characters.", nameof(atCommand));

        var data = new List<byte>(4 + parameter.Length)
        {
            TypeLocalAtCommand,
            frameId,
            (byte)atCommand[0],
            (byte)atCommand[1]
        };
        // A parameter left at default is empty, which sends a query rather than a set.
        foreach (byte b in parameter) data.Add(b);
        return data.ToArray();
    }

    public static byte[] BuildLocalAtCommand(byte frameId, string atCommand, ReadOnlySpan<byte> parameter = default, bool escaped = false)
        => Build(BuildLocalAtCommandData(frameId, atCommand, parameter), escaped);

    /// <summary>
    /// Frame-data for a User Data Relay (0x2D): send <paramref name="data"/> out
    /// <paramref name="dstInterface"/> (see InterfaceSerial / InterfaceBle /
    /// InterfaceMicroPython).
    /// </summary>
    public static byte[] BuildUserDataRelayData(byte frameId, byte dstInterface, ReadOnlySpan<byte> data)
    {
        var framed = new List<byte>(3 + data.Length)
        {
            TypeUserDataRelay,
            frameId,
            dstInterface
        };
        foreach (byte b in data) framed.Add(b);
        return framed.ToArray();
    }

    /// <summary>Parse a 0x8D User Data Relay Output frame: [srcInterface][data...].</summary>
    public static bool TryParseUserDataRelayOutput(XBeeFrame frame,
        out byte srcInterface, out byte[] data)
    {
        srcInterface = 0;
        data = Array.Empty<byte>();
        var d = frame.Data;
        // Minimum: type + iface byte. Data may be empty (just the iface byte).
        if (d.Length < 2 || d[0] != TypeUserDataRelayOutput) return false;
        // A frame holding only the type and interface bytes yields an empty data array, not a
        // failure.
        srcInterface = d[1];
        data = d[2..];
        return true;
    }

    /// <summary>
    /// Unknown interface ids are shown as hex so that they still appear in logs.
    /// </summary>
    public static string InterfaceName(byte iface) => iface switch
    {
        InterfaceSerial        => "Serial",
        InterfaceBle           => "BLE",
        InterfaceMicroPython   => "MicroPython",
        _                      => $"0x{iface:X2}"
    };

    /// <summary>
    /// Parse an AT Command Response (0x88). Returns false if <paramref name="frame"/>
    /// isn't one, so callers can use the result to filter.
    /// </summary>
    public static bool TryParseAtResponse(XBeeFrame frame,
        out byte frameId, out string command, out byte status, out byte[] value)
    {
        frameId = 0;
        command = "";
        status = 0;
        value = Array.Empty<byte>();
        var d = frame.Data;
        // Five bytes are required: type, frame id, two command characters and status; the value
        // may be empty.
        if (d.Length < 5 || d[0] != TypeAtCommandResponse) return false;
        frameId = d[1];
        command = Encoding.ASCII.GetString(d, 2, 2);
        status = d[4];
        value = d[5..];
        return true;
    }

    private static void AppendMaybeEscaped(List<byte> outp, byte b, bool escaped)
    {
        // These four bytes are reserved in escaped mode, so each is sent as 0x7D followed by
        // itself XORed with 0x20; e.g. 0x7E becomes 7D 5E.
        if (escaped && (b == StartDelimiter || b == EscapeByte || b == Xon || b == Xoff))
        {
            outp.Add(EscapeByte);
            outp.Add((byte)(b ^ 0x20));
        }
        else
        {
            outp.Add(b);
        }
    }

    public static string ToHex(ReadOnlySpan<byte> bytes)
    {
        var sb = new StringBuilder(bytes.Length * 3);
        foreach (byte b in bytes)
        {
            // Bytes are space-separated with no trailing space; an empty span gives an empty
            // string.
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(b.ToString("X2"));
        }
        return sb.ToString();
    }

    public static bool TryParseHex(string? text, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(text)) return false;
        // All whitespace is stripped, so "7E 00 04" and "7E0004" parse the same way.
        string hex = new(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // An odd digit count fails instead of guessing at a half byte.
        if (hex.Length % 2 != 0) return false;
        var arr = new byte[hex.Length / 2];
        for (int i = 0; i < arr.Length; i++)
        {
            // On the first bad digit pair the method returns false and bytes stays empty, with no
            // partial result.
            if (!byte.TryParse(hex.AsSpan(i * 2, 2),
                System.Globalization.NumberStyles.HexNumber, null, out arr[i]))
                return false;
        }
        bytes = arr;
        return true;
    }
}
