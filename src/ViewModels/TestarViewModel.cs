/*
 * Backs the output-test screen with three test commands. Unless demo mode is on, each one asks for
 * confirmation and then sends a one-letter test command to the saved thermostat over BLE.
 * EnviarComandoBleAsync connects, registers the characteristics, writes, disconnects and then
 * navigates to the start route. In demo mode the alert is started without being awaited, so the
 * command returns at once.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Privelor.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace Privelor.ViewModels
{
    public class TestarViewModel : BaseViewModel
    {
        private readonly BluetoothService _bluetoothService;
        private readonly AppState _state;

        public TestarViewModel(BluetoothService bluetoothService, AppState state)
        {
            _bluetoothService = bluetoothService;
            _state = state;

            TestarTemperaturaCommand = CreateCommand(TestarTemperaturaAsync);
            TestarUmidadeCommand = CreateCommand(TestarUmidadeAsync);
            TestarMotorCommand = CreateCommand(TestarMotorAsync);

            VoltarCommand = new Command(async () =>
            {
                await Shell.Current.GoToAsync("//inicio");
            });
        }

        public ICommand TestarTemperaturaCommand { get; }
        public ICommand TestarUmidadeCommand { get; }
        public ICommand TestarMotorCommand { get; }
        public ICommand VoltarCommand { get; }

        private async Task TestarTemperaturaAsync()
        {
            if (_state.ModoDemonstracao)
            {
                _ = Application.Current.MainPage.DisplayAlert("Modo Demonstração", "No modo demonstração não é possível testar.", "OK");
                return;
            }

            // Answering "Não" sends nothing and never touches Bluetooth.
            var confirmar = await Application.Current.MainPage.DisplayAlert(
                "Confirmar teste de temperatura", "Deseja acionar a saída de temperatura agora?", "Sim", "Não");
            if (!confirmar)
                return;

            // The frame is '*', a letter, '0' and '@' joined by '|'. Only the letter differs
            // between the three tests: a, u and m.
            await EnviarComandoBleAsync("*|a|0|@");
        }

        private async Task TestarUmidadeAsync()
        {
            if (_state.ModoDemonstracao)
            {
                _ = Application.Current.MainPage.DisplayAlert("Modo Demonstração", "No modo demonstração não é possível testar.", "OK");
                return;
            }

            var confirmar = await Application.Current.MainPage.DisplayAlert(
                "Confirmar teste de umidade", "Deseja acionar a saída de umidade agora?", "Sim", "Não");
            if (!confirmar)
                return;

            await EnviarComandoBleAsync("*|u|0|@");
        }

        private async Task TestarMotorAsync()
        {
            if (_state.ModoDemonstracao)
            {
                _ = Application.Current.MainPage.DisplayAlert("Modo Demonstração", "No modo demonstração não é possível testar.", "OK");
                return;
            }

            var confirmar = await Application.Current.MainPage.DisplayAlert(
                "Confirmar teste de motor", "Deseja acionar a saída do motor de rolagem agora?", "Sim", "Não");
            if (!confirmar)
                return;

            await EnviarComandoBleAsync("*|m|0|@");
        }

        /// <summary>
        /// Reconnects to the thermostat saved under the "DeviceId" preference, sends one command,
        /// disconnects and returns to the start page. Failures surface as exceptions, not alerts.
        /// </summary>
        private async Task EnviarComandoBleAsync(string cmd)
        {
            // An empty or blank preference stops here, before any Bluetooth call.
            var deviceIdStr = Preferences.Default.Get("DeviceId", string.Empty);
            if (string.IsNullOrWhiteSpace(deviceIdStr))
                throw new InvalidOperationException("Nenhum termostato salvo.");

            // DeviceId is the MAC; the connection uses the saved thermostat's Plugin.BLE GUID.
            var deviceId = StorageService.GetBleGuid(deviceIdStr);
            // A null result from the adapter becomes an exception, so nothing below runs without a
            // device.
            var dispositivo = await _bluetoothService.Adapter.ConnectToKnownDeviceAsync(deviceId)
                               ?? throw new InvalidOperationException("Falha ao reconectar ao termostato.");

            try
            {
                var registrado = await _bluetoothService.RegistrarNotificacaoAsync(dispositivo);
                if (!registrado)
                    throw new InvalidOperationException("Não foi possível registrar característica BLE.");

                await _bluetoothService.EnviaComando(cmd);
            }
            finally
            {
                // Also when registering or sending failed. Navigation waits for the disconnect,
                // and SafeDisconnectAsync swallows its own exceptions.
                await _bluetoothService.SafeDisconnectAsync();
            }

            // Reached only when the try block completed. On an exception, finally disconnects and
            // the exception propagates, so no navigation happens.
            await Shell.Current.GoToAsync("//inicio");
        }
    }
}
