/*
 * Turns a byte stream arriving in arbitrary chunks into XBee frames using a state machine whose
 * state survives between Append calls, so a frame split across reads is completed by later calls.
 * Each frame is a 0x7E delimiter, a two-byte length, that many data bytes and a checksum. A frame
 * that fails the checksum is still returned, with ChecksumValid set to false.
 */
namespace PelriVan;

/// <summary>
/// Streaming XBee API2 frame parser. Configurable for escaped / unescaped
/// framing (unescaped by default).
/// </summary>
public sealed class XBeeFrameParser
{
    private enum S { WaitStart, LenHi, LenLo, Data, Checksum }

    private readonly bool _escaped;
    /// <summary>
    /// Holds the current frame's data; it is reused across frames and copied out with ToArray when
    /// a frame completes.
    /// </summary>
    private readonly List<byte> _data;

    private S _state = S.WaitStart;
    private int _length;
    /// <summary>
    /// Running sum of the data bytes; only its low byte matters for the checksum test.
    /// </summary>
    private int _sum;
    private bool _escapeNext;

    public XBeeFrameParser(bool escaped = false)
    {
        _escaped = escaped;
        _data = new List<byte>();
    }

    /// <summary>Feeds bytes; returns zero or more complete frames found.</summary>
    public List<XBeeFrame> Append(byte[] buffer, int count)
    {
        var result = new List<XBeeFrame>();
        // Only the first count bytes are read, so callers can pass a reused read buffer that is
        // partly filled.
        for (int i = 0; i < count; i++)
        {
            byte b = buffer[i];

            if (_state == S.WaitStart)
            {
                if (b == XBeeApiFrame.StartDelimiter) BeginFrame();
                continue;
            }

            // In escaped mode a raw, unescaped 0x7E cannot be frame content,
            // so treat it as the start of a new frame (re-sync).
            if (_escaped && b == XBeeApiFrame.StartDelimiter && !_escapeNext)
            {
                BeginFrame();
                continue;
            }

            byte v = b;
            if (_escaped)
            {
                if (_escapeNext)
                {
                    // An escaped byte is restored by XOR with 0x20; for example, the pair 7D 5E
                    // yields 0x7E.
                    v = (byte)(b ^ 0x20);
                    _escapeNext = false;
                }
                else if (b == XBeeApiFrame.EscapeByte)
                {
                    _escapeNext = true;
                    continue;
                }
            }

            switch (_state)
            {
                case S.LenHi:
                    // The length is big-endian; for example, the bytes 0x00 0x05 give 5 data
                    // bytes.
                    _length = v << 8;
                    _state = S.LenLo;
                    break;

                case S.LenLo:
                    _length |= v;
                    _data.Clear();
                    _sum = 0;
                    // A zero-length frame has no data and no checksum byte read; parsing goes back
                    // to waiting for a delimiter, and no frame is emitted.
                    _state = _length == 0 ? S.WaitStart : S.Data;
                    break;

                case S.Data:
                    _data.Add(v);
                    _sum += v;
                    if (_data.Count >= _length) _state = S.Checksum;
                    break;

                case S.Checksum:
                    // The checksum is valid when the data sum plus the checksum has a low byte of
                    // 0xFF; for data 08 01 the checksum is 0xFF - 0x09 = 0xF6, and 0x09 + 0xF6 =
                    // 0xFF.
                    bool ok = ((_sum + v) & 0xFF) == 0xFF;
                    result.Add(new XBeeFrame(_data.ToArray(), ok));
                    _state = S.WaitStart;
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Resets all per-frame state, including a pending escape, so a re-sync in the middle of a
    /// frame discards the partial frame.
    /// </summary>
    private void BeginFrame()
    {
        _state = S.LenHi;
        _length = 0;
        _sum = 0;
        _data.Clear();
        _escapeNext = false;
    }
}
