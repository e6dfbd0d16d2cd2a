// Stand-in for the FTDI D2XX driver wrapper FTD2XX_NET (not served here; no FTDI driver on this
// machine): only the members the program calls. It sees no device, so every call answers with a
// status code as the driver does when nothing is attached, and none throws.
namespace FTD2XX_NET;

public class FTDI
{
    public enum FT_STATUS
    {
        FT_OK = 0,
        FT_DEVICE_NOT_FOUND = 2,
        FT_DEVICE_NOT_OPENED = 3,
    }

    public class FT_DEVICE_INFO_NODE
    {
        public uint ID;
    }

    const uint DeviceCount = 0;

    public FT_STATUS GetNumberOfDevices(ref uint devCount)
    {
        devCount = DeviceCount;
        return FT_STATUS.FT_OK;
    }

    public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] deviceList) =>
        deviceList.Length >= DeviceCount ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_FOUND;

    public FT_STATUS OpenByIndex(uint index) => FT_STATUS.FT_DEVICE_NOT_FOUND;

    public FT_STATUS Close() => FT_STATUS.FT_DEVICE_NOT_OPENED;

    public FT_STATUS SetBaudRate(uint baudRate) => FT_STATUS.FT_DEVICE_NOT_OPENED;

    public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout) => FT_STATUS.FT_DEVICE_NOT_OPENED;

    public FT_STATUS EEReadUserArea(byte[] userAreaDataBuffer, ref uint numBytesRead)
    {
        numBytesRead = 0;
        return FT_STATUS.FT_DEVICE_NOT_OPENED;
    }

    public FT_STATUS GetRxBytesAvailable(ref uint rxQueue)
    {
        rxQueue = 0;
        return FT_STATUS.FT_DEVICE_NOT_OPENED;
    }

    public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
    {
        numBytesRead = 0;
        return FT_STATUS.FT_DEVICE_NOT_OPENED;
    }

    public FT_STATUS Write(string dataBuffer, uint numBytesToWrite, ref uint numBytesWritten)
    {
        numBytesWritten = 0;
        return FT_STATUS.FT_DEVICE_NOT_OPENED;
    }
}
