// Stand-in for the Plugin.BLE package (Bluetooth LE), which no registry here serves: the contracts
// and event args that src/ calls, with the same names and namespaces.
namespace Plugin.BLE.Abstractions
{
    public struct ConnectParameters
    {
        public ConnectParameters(bool autoConnect = false, bool forceBleTransport = false)
        {
            AutoConnect = autoConnect;
            ForceBleTransport = forceBleTransport;
        }

        public bool AutoConnect { get; }
        public bool ForceBleTransport { get; }
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    using Plugin.BLE.Abstractions.EventArgs;

    public interface IBluetoothLE
    {
        bool IsOn { get; }
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        bool IsScanning { get; }
        IReadOnlyList<IDevice> ConnectedDevices { get; }
        /// <summary>
        /// This scan takes only a cancellation token. Plugin.BLE's scan also takes an optional
        /// device filter and a duplicates flag.
        /// </summary>
        Task StartScanningForDevicesAsync(CancellationToken cancellationToken = default);
        Task StopScanningForDevicesAsync();
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        object NativeDevice { get; }
        Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default);
        Task<int> RequestMtuAsync(int requestValue);
    }

    public interface IService
    {
        Guid Id { get; }
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Guid Id { get; }
        byte[] Value { get; }
        bool CanRead { get; }
        bool CanWrite { get; }
        bool CanUpdate { get; }
        Task<(byte[] data, int resultCode)> ReadAsync(CancellationToken cancellationToken = default);
        Task<int> WriteAsync(byte[] data, CancellationToken cancellationToken = default);
        Task StartUpdatesAsync(CancellationToken cancellationToken = default);
        Task StopUpdatesAsync(CancellationToken cancellationToken = default);
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    using Plugin.BLE.Abstractions.Contracts;

    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic) => Characteristic = characteristic;
        public ICharacteristic Characteristic { get; }
    }
}
