// Stand-in for Plugin.BLE's CrossBluetoothLE and its adapter. The radio is the phone's Bluetooth
// radio (BluetoothAdapter.DefaultAdapter in the Android stand-in); the devices it reaches are the
// ones of Dispositivos (a JSON file named by the BLE_DEVICES setting).
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        static readonly Lazy<IBluetoothLE> _current = new(() => new BluetoothLE());
        public static IBluetoothLE Current => _current.Value;
    }

    class BluetoothLE : IBluetoothLE
    {
        public bool IsOn => Android.Bluetooth.BluetoothAdapter.DefaultAdapter.IsEnabled;
        public IAdapter Adapter { get; } = new Adapter();
    }

    class Adapter : IAdapter
    {
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public bool IsScanning { get; private set; }

        public IReadOnlyList<IDevice> ConnectedDevices =>
            Dispositivos.Todos.Where(d => d.Conectado).ToList();

        /// <summary>Raises DeviceDiscovered for each device in range, then the scan ends.</summary>
        public async Task StartScanningForDevicesAsync(CancellationToken cancellationToken = default)
        {
            if (!CrossBluetoothLE.Current.IsOn)
                throw new InvalidOperationException("Bluetooth desligado.");
            IsScanning = true;
            try
            {
                // Each device in range is reported once, 200 ms apart, and then the scan ends.
                // Plugin.BLE's scan keeps running until StopScanningForDevicesAsync is called or
                // its ScanTimeout passes.
                foreach (var device in Dispositivos.Todos.Where(d => d.NoAlcance))
                {
                    await Task.Delay(200, cancellationToken);
                    if (!IsScanning) break;
                    DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device });
                }
            }
            finally
            {
                IsScanning = false;
            }
        }

        public Task StopScanningForDevicesAsync()
        {
            IsScanning = false;
            return Task.CompletedTask;
        }

        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            await Task.Delay(100, cancellationToken);
            var device = Dispositivos.Todos.FirstOrDefault(d => d.Id == deviceGuid);
            // A failed connection throws InvalidOperationException in this stub. Plugin.BLE throws
            // DeviceConnectionException.
            if (!CrossBluetoothLE.Current.IsOn || device is null || !device.NoAlcance)
                throw new InvalidOperationException($"Falha ao conectar ao dispositivo {deviceGuid}.");
            device.Conectado = true;
            return device;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            if (device is Dispositivo d)
                d.Desconectar();
            return Task.CompletedTask;
        }
    }
}
