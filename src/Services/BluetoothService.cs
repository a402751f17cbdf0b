/*
 * Wraps the Plugin.BLE adapter for the thermostat. It scans and reports named devices that match a
 * lowercase filter, registers one write and one notify characteristic in a fixed service, sends
 * text commands, and tears the link down. Discovered devices leave through DadosRecebidosDoScan,
 * and notification payloads leave through DadosRecebidos as UTF-8 text. EnviaComando relies on
 * RegistrarNotificacaoAsync having stored the write characteristic first. Each characteristic
 * field holds a single characteristic at a time.
 */
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions;
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using System.Linq;

namespace Privelor.Services
{
    public class BluetoothService
    {
        private readonly IBluetoothLE _bluetoothLE;
        private readonly IAdapter _adapter;
        private ICharacteristic _writeCharacteristic;
        private ICharacteristic _dataCharacteristic; // 6E400003 – notificações
        private string _scanFilter = "privelor";


        public event Action<IDevice> DadosRecebidosDoScan;

        public event Action<string> DadosRecebidos;

        public BluetoothService()
        {
            _bluetoothLE = CrossBluetoothLE.Current;
            _adapter = CrossBluetoothLE.Current.Adapter;
            _adapter.DeviceDiscovered += OnDeviceDiscovered;
        }

        public IBluetoothLE BluetoothLE => _bluetoothLE;
        public IAdapter Adapter => _adapter;

        public bool IsBluetoothOn() => _bluetoothLE.IsOn;

        /// <summary>
        /// A null filter becomes empty, which lets every named device through. Any ongoing scan is
        /// stopped first, so the new filter applies to a fresh scan. An exception from starting the
        /// scan is returned as false rather than thrown.
        /// </summary>
        public async Task<bool> StartScanAsync(string filtro = "privelor")
        {
            _scanFilter = filtro?.ToLowerInvariant() ?? string.Empty;

            if (_adapter.IsScanning)
                await _adapter.StopScanningForDevicesAsync();

            try
            {
                await _adapter.StartScanningForDevicesAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the service is missing, the write characteristic
        /// cannot write, the data characteristic cannot notify, or any call fails. The write
        /// characteristic is stored before the data characteristic is checked.
        /// </summary>
        public async Task<bool> RegistrarNotificacaoAsync(IDevice device)
        {
            try
            {
                var service = await device
                    .GetServiceAsync(Guid.Parse("1c468ed6-52a4-4927-88c0-66ebbfe57773"));
                if (service is null) return false;

                _writeCharacteristic = await service
                    .GetCharacteristicAsync(Guid.Parse("6E400002-B5A3-F393-E0A9-E50E24DCCA9E"));
                if (_writeCharacteristic is null || !_writeCharacteristic.CanWrite)
                    return false;

                // The handler leaves the characteristic of an earlier registration (or of a failed
                // one) first, so each notification is raised once.
                if (_dataCharacteristic != null)
                    _dataCharacteristic.ValueUpdated -= OnDadosRecebidos;
                _dataCharacteristic = await service
                    .GetCharacteristicAsync(Guid.Parse("6E400003-B5A3-F393-E0A9-E50E24DCCA9E"));
                if (_dataCharacteristic is null || !_dataCharacteristic.CanUpdate)
                    return false;

                _dataCharacteristic.ValueUpdated += OnDadosRecebidos;
                await _dataCharacteristic.StartUpdatesAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task StopNotificationsAsync()
        {
            // Clearing the field means a later registration or SafeDisconnectAsync finds nothing
            // to unsubscribe.
            if (_dataCharacteristic != null)
            {
                _dataCharacteristic.ValueUpdated -= OnDadosRecebidos;
                await _dataCharacteristic.StopUpdatesAsync();
                _dataCharacteristic = null;
            }
        }

        public Task StopScanAsync() => _adapter.StopScanningForDevicesAsync();

        private void OnDeviceDiscovered(object sender, DeviceEventArgs e)
        {
            var d = e.Device;
            // Nameless advertisements are dropped before filtering. Matching is a case-insensitive
            // substring test: with the filter "privelor", a device named "PRIVELOR 2" is raised.
            if (string.IsNullOrWhiteSpace(d.Name))
                return;

            if (string.IsNullOrEmpty(_scanFilter) ||
                d.Name.ToLowerInvariant().Contains(_scanFilter))
            {
                DadosRecebidosDoScan?.Invoke(d);
            }
        }

        private void OnDadosRecebidos(object sender, CharacteristicUpdatedEventArgs e)
        {
            // Each notification is decoded on its own, so text spread over several notifications
            // arrives as several strings.
            var valor = e.Characteristic?.Value;
            if (valor is null || valor.Length == 0)
                return;

            var texto = Encoding.UTF8.GetString(valor);
            DadosRecebidos?.Invoke(texto);
        }

        public async Task SafeDisconnectAsync()
        {
            try
            {
                // The data characteristic field stays set here, so a later
                // RegistrarNotificacaoAsync removes the handler again before replacing it.
                if (_dataCharacteristic != null)
                {
                    _dataCharacteristic.ValueUpdated -= OnDadosRecebidos;
                    await _dataCharacteristic.StopUpdatesAsync();
                }

                // Disconnects every device the adapter reports, not only the one registered here.
                // ToList takes a copy, so disconnecting does not alter the sequence being walked.
                if (_adapter.ConnectedDevices.Any())
                {
                    foreach (var dev in _adapter.ConnectedDevices.ToList())
                        await _adapter.DisconnectDeviceAsync(dev);
                }
            }
            catch (Exception)
            {
                // ignorar
            }
        }

        public async Task EnviaComando(string comando)
        {
            if (_writeCharacteristic is null)
                throw new InvalidOperationException("Nenhuma característica de escrita registrada.");

            var payload = Encoding.UTF8.GetBytes(comando);
            int offset = 0;

            // Writes in chunks of at most 20 bytes, with a 50 ms pause after each one. For
            // example, a 45-byte UTF-8 payload goes out as 20, 20 and 5 bytes with three pauses.
            // An empty command writes nothing.
            while (offset < payload.Length)
            {
                int remaining = payload.Length - offset;
                int size = Math.Min(20, remaining);

                var chunk = new byte[size];
                Array.Copy(payload, offset, chunk, 0, size);

                await _writeCharacteristic.WriteAsync(chunk);

                offset += size;
                await Task.Delay(50);
            }
        }
    }
}
