namespace PelriVan;

/// <summary>One complete (or checksum-failed) XBee API2 frame.</summary>
public sealed record XBeeFrame(byte[] Data, bool ChecksumValid)
{
    /// <summary>The API frame type (first byte of Data), or 0 if empty.</summary>
    public byte FrameType => Data.Length > 0 ? Data[0] : (byte)0;
}
