/*
 * Lets the user switch the thermostat between control type 1 (the PID command) and 2 (the on/off
 * command), showing the current choice through four colour properties. The starting value is read
 * from AppState.TipoControleBlueState once, in the constructor. A change passes demo-mode and
 * confirmation checks and a BLE round trip to the saved device. Only after that does it update
 * AppState and this view model, navigate home and send a ValueChangedMessage.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Privelor.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Privelor.ViewModels
{
    public class TipoFuncionamentoViewModel : BaseViewModel
    {
        private readonly BluetoothService _bluetoothService;
        private readonly AppState _appState;
        private int _tipo;

        public TipoFuncionamentoViewModel(BluetoothService bluetoothService, AppState appState)
        {
            _bluetoothService = bluetoothService;
            _appState = appState;

            // Any stored value other than 1 or 2, including the int default 0, shows as 1.
            var inicial = _appState.TipoControleBlueState;
            TipoControle = (inicial == 1 || inicial == 2) ? inicial : 1;

            SetPidCommand = CreateCommand(() => ChangeTipoAsync(1));
            SetOnOffCommand = CreateCommand(() => ChangeTipoAsync(2));

            BackCommand = new Command(async () =>
            {
                await Shell.Current.GoToAsync("//inicio");
            });
        }

        public int TipoControle
        {
            get => _tipo;
            set
            {
                // Each change also notifies the four colour properties, because they are computed
                // from TipoControle and have no setters of their own.
                if (_tipo == value) return;
                _tipo = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(PidButtonColor));
                OnPropertyChanged(nameof(PidTextColor));
                OnPropertyChanged(nameof(OnOffButtonColor));
                OnPropertyChanged(nameof(OnOffTextColor));
            }
        }

        /// <summary>
        /// The selected option gets a black button with white text, and the other option a gray
        /// button with black text.
        /// </summary>
        public Color PidButtonColor   => TipoControle == 1 ? Colors.Black : Colors.Gray;
        public Color PidTextColor     => TipoControle == 1 ? Colors.White : Colors.Black;
        public Color OnOffButtonColor => TipoControle == 2 ? Colors.Black : Colors.Gray;
        public Color OnOffTextColor   => TipoControle == 2 ? Colors.White : Colors.Black;

        public ICommand SetPidCommand { get; }
        public ICommand SetOnOffCommand { get; }
        public ICommand BackCommand { get; }

        private async Task ChangeTipoAsync(int novoTipo)
        {
            if (_appState.ModoDemonstracao)
            {
                _ = Application.Current.MainPage.DisplayAlert("Modo Demonstração", "No modo demonstração não é possível mudar o tipo de funcionamento.", "OK");
                return;
            }

            var confirmar = await Application.Current.MainPage.DisplayAlert(
                "Confirmação", "Deseja mudar o tipo de funcionamento?", "Sim", "Não");
            if (!confirmar) return;

            var deviceIdStr = Preferences.Default.Get("DeviceId", string.Empty);
            if (string.IsNullOrWhiteSpace(deviceIdStr))
                throw new InvalidOperationException("Nenhum termostato salvo.");

            var deviceId = StorageService.GetBleGuid(deviceIdStr);
            var dispositivo = await _bluetoothService.Adapter.ConnectToKnownDeviceAsync(deviceId)
                               ?? throw new InvalidOperationException("Falha ao reconectar ao termostato.");

            try
            {
                var ok = await _bluetoothService.RegistrarNotificacaoAsync(dispositivo);
                if (!ok) throw new InvalidOperationException("Não foi possível registrar característica BLE.");

                // For example, novoTipo 2 gives "*|t|2|@".
                var cmd = $"*|t|{novoTipo}|@";
                await _bluetoothService.EnviaComando(cmd);
            }
            finally
            {
                // As on the test screen, the link is dropped after the command, sent or not.
                await _bluetoothService.SafeDisconnectAsync();
            }

            // Runs only if connecting, registering and sending all succeeded. An exception leaves
            // both the shared state and the buttons at the old type.
            _appState.TipoControleBlueState = novoTipo;
            TipoControle = novoTipo;

            await Shell.Current.GoToAsync("//inicio");
            // Sent after navigation completes, to whatever recipients are registered for
            // ValueChangedMessage<bool> on the default messenger.
            WeakReferenceMessenger.Default.Send(new ValueChangedMessage<bool>(true));
        }
    }
}
