// Stand-in for the Plugin.BLE package (not served here; no Bluetooth radio on this machine): only the
// members the program calls. The radio is unavailable, a scan finds nothing and ends at once, and a
// connection attempt fails with DeviceConnectionException.
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current { get; } = new Abstractions.BluetoothLE();
    }
}

namespace Plugin.BLE.Abstractions
{
    /// <summary>A host with no Bluetooth radio.</summary>
    public class BluetoothLE : IBluetoothLE
    {
        public BluetoothState State => BluetoothState.Unavailable;

        public IAdapter Adapter { get; } = new Adapter();
    }

    /// <summary>The adapter of a host with no radio: it never sees or reaches a device.</summary>
    public class Adapter : IAdapter
    {
        static readonly IReadOnlyList<IDevice> None = Array.Empty<IDevice>();

        /// <summary>
        /// The value is stored but never read; a real adapter scans for this many milliseconds,
        /// while a scan here ends at once whatever it is set to.
        /// </summary>
        public int ScanTimeout { get; set; } = 10000;

        public IReadOnlyList<IDevice> ConnectedDevices => None;

        public IReadOnlyList<IDevice> DiscoveredDevices => None;

        // Never raised: no device is ever found, connected or lost.
        public event EventHandler<DeviceEventArgs> DeviceDiscovered { add { } remove { } }
        public event EventHandler<DeviceEventArgs> DeviceConnected { add { } remove { } }
        public event EventHandler<DeviceEventArgs> DeviceDisconnected { add { } remove { } }
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost { add { } remove { } }

        public Task StartScanningForDevicesAsync() => Task.CompletedTask;

        public Task StopScanningForDevicesAsync() => Task.CompletedTask;

        public Task ConnectToDeviceAsync(IDevice device) =>
            Task.FromException(new DeviceConnectionException(device.Id, device.Name, "Bluetooth is unavailable"));

        /// <summary>
        /// This does nothing, whereas the real adapter disconnects the device and raises
        /// DeviceDisconnected.
        /// </summary>
        public Task DisconnectDeviceAsync(IDevice device) => Task.CompletedTask;
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public enum BluetoothState
    {
        Unknown,
        Unavailable,
        Off,
        On,
    }

    public interface IBluetoothLE
    {
        BluetoothState State { get; }
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        int ScanTimeout { get; set; }
        IReadOnlyList<IDevice> ConnectedDevices { get; }
        IReadOnlyList<IDevice> DiscoveredDevices { get; }
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler<DeviceEventArgs> DeviceConnected;
        event EventHandler<DeviceEventArgs> DeviceDisconnected;
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        Task StartScanningForDevicesAsync();
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        Task<IReadOnlyList<IService>> GetServicesAsync();
    }

    public interface IService
    {
        Guid Id { get; }
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
    }

    public interface ICharacteristic
    {
        Guid Id { get; }
        byte[] Value { get; }
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Task StartUpdatesAsync();
        Task StopUpdatesAsync();
        Task<bool> WriteAsync(byte[] data);
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs(IDevice device) : System.EventArgs
    {
        public IDevice Device { get; } = device;
    }

    public class DeviceErrorEventArgs(IDevice device, string errorMessage) : DeviceEventArgs(device)
    {
        public string ErrorMessage { get; } = errorMessage;
    }

    public class CharacteristicUpdatedEventArgs(ICharacteristic characteristic) : System.EventArgs
    {
        public ICharacteristic Characteristic { get; } = characteristic;
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException(Guid deviceId, string deviceName, string message) : Exception(message)
    {
        public Guid DeviceId { get; } = deviceId;
        public string DeviceName { get; } = deviceName;
    }
}
