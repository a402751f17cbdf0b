/*
 * Stores or clears the Wi-Fi network name and password of the thermostat whose id is saved in
 * Preferences under "DeviceId". On load, the fields are filled from that thermostat's saved
 * credentials, or else from the phone's connected SSID. The save and disable commands follow the
 * same sequence: stop in demonstration mode, reconnect over BLE through the shared
 * BluetoothService, register notifications, update the stored thermostat list, send one text
 * frame, disconnect and return to the "//inicio" route. Each checked failure shows an alert and
 * leaves the page open.
 */
using Privelor.Models;
using Privelor.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Privelor.ViewModels
{
    public class HabilitarWifiViewModel : BaseViewModel
    {
        private readonly BluetoothService _bluetoothService;
        private readonly IWifiService _wifiService;
        /// <summary>
        /// Supplies ModoDemonstracao, which both BLE commands check first and which stops them with
        /// an alert.
        /// </summary>
        private readonly AppState _state;

        private string _ssid;
        private string _password;
        /// <summary>
        /// Filled only from a saved thermostat's DeviceAddress; it becomes the third field of the
        /// save frame.
        /// </summary>
        private string _dispositivo;

        public HabilitarWifiViewModel(BluetoothService bluetoothService, IWifiService wifiService, AppState state)
        {
            _bluetoothService = bluetoothService;
            _wifiService = wifiService;
            _state = state;

            TogglePasswordCommand = new Command(() => IsPassword = !IsPassword);
            DisableScanCommand = CreateCommand(OnDisableScanAsync);
            SaveCommand = CreateCommand(OnSaveAsync);

            VoltarCommand = new Command(async () =>
            {
                await Shell.Current.GoToAsync("//inicio");
            });

            // Started without await, so the properties are set whenever loading completes,
            // possibly after construction returns.
            LoadCredentialsAsync();
        }

        public async Task LoadCredentialsAsync()
        {
            string deviceId = Preferences.Default.Get("DeviceId", string.Empty);
            var device = StorageService.GetThermostats().FirstOrDefault(t => t.Id == deviceId);

            // Saved values are used only when both the network name and the password are
            // non-blank; otherwise the SSID comes from the phone, and Password and Dispositivo
            // keep their current values.
            if (device != null &&
                !string.IsNullOrWhiteSpace(device.NomeRede) &&
                !string.IsNullOrWhiteSpace(device.Senha))
            {
                SSID = device.NomeRede;
                Password = device.Senha;
                Dispositivo = device.DeviceAddress;
            }
            else
            {
                SSID = await _wifiService.GetConnectedSsidAsync();
            }
        }

        /// <summary>
        /// Starts true, so the password field begins masked; TogglePasswordCommand flips it.
        /// </summary>
        private bool _isPassword = true;
        public bool IsPassword
        {
            get => _isPassword;
            set => SetProperty(ref _isPassword, value);
        }

        public ICommand TogglePasswordCommand { get; }
        public ICommand DisableScanCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand VoltarCommand { get; }

        public string SSID
        {
            get => _ssid;
            set => SetProperty(ref _ssid, value);
        }

        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        public string Dispositivo
        {
            get => _dispositivo;
            set => SetProperty(ref _dispositivo, value);
        }

        private async Task OnDisableScanAsync()
        {
            // Demonstration mode returns before any preference, storage or BLE access.
            if (_state.ModoDemonstracao)
            {
                await Application.Current.MainPage.DisplayAlert("Modo Demonstração", "No modo demonstração não é possível desabilitar as credenciais.", "OK");
                return;
            }

            // The id is read again at call time instead of reusing the value read during loading.
            string deviceId = Preferences.Default.Get("DeviceId", string.Empty);
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                await Application.Current.MainPage.DisplayAlert("Erro", "Nenhum dispositivo salvo.", "OK");
                return;
            }

            // DeviceId is the MAC; the connection uses the saved thermostat's Plugin.BLE GUID.
            var device = await _bluetoothService.Adapter.ConnectToKnownDeviceAsync(StorageService.GetBleGuid(deviceId));
            if (device == null)
            {
                await Application.Current.MainPage.DisplayAlert("Erro", "Falha ao reconectar ao dispositivo.", "OK");
                return;
            }

            if (!await _bluetoothService.RegistrarNotificacaoAsync(device))
            {
                await _bluetoothService.SafeDisconnectAsync();
                await Application.Current.MainPage.DisplayAlert("Erro BLE", "Não foi possível registrar característica BLE.", "OK");
                return;
            }

            // Asked only after the device is reached and registered; a refusal drops the
            // connection without any change.
            var confirm = await Application.Current.MainPage.DisplayAlert(
                "Confirmação",
                "Tem certeza que deseja desabilitar o Wi-Fi?",
                "Sim", "Não");

            if (!confirm)
            {
                await _bluetoothService.SafeDisconnectAsync();
                return;
            }

            // Stored credentials are blanked before the command is sent, so they stay blank even
            // if sending then fails. If no entry exists for the id, nothing is stored.
            var termostatos = StorageService.GetThermostats();
            var termostato = termostatos.FirstOrDefault(t => t.Id == deviceId);
            if (termostato != null)
            {
                termostato.NomeRede = string.Empty;
                termostato.Senha = string.Empty;
                StorageService.SaveThermostats(termostatos);
            }

            try
            {
                // Unlike the save frame, this frame carries no value taken from the page.
                await _bluetoothService.EnviaComando("*|d|0|@@");
            }
            catch (Exception ex)
            {
                await _bluetoothService.SafeDisconnectAsync();
                await Application.Current.MainPage.DisplayAlert("Erro BLE", ex.Message, "OK");
                return;
            }

            // Reached only when the command was sent without an exception. On error the link is
            // dropped and the page stays open.
            await _bluetoothService.SafeDisconnectAsync();
            await Shell.Current.GoToAsync("//inicio");

        }

        private async Task OnSaveAsync()
        {
            if (_state.ModoDemonstracao)
            {
                await Application.Current.MainPage.DisplayAlert("Modo Demonstração", "No modo demonstração não é possível salvar as credenciais.", "OK");
                return;
            }

            // Whitespace-only values are refused, but values with leading or trailing spaces are
            // kept as typed.
            if (string.IsNullOrWhiteSpace(SSID))
            {
                await Application.Current.MainPage.DisplayAlert("Erro", "Digite o SSID.", "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(Password))
            {
                await Application.Current.MainPage.DisplayAlert("Erro", "Digite a senha.", "OK");
                return;
            }

            // '!' and '|' separate the fields of the "*|w|...|@@" frame; inside a network name or
            // password they would cut the fields the thermostat receives.
            if ((SSID + Password).IndexOfAny(new[] { '!', '|' }) >= 0)
            {
                await Application.Current.MainPage.DisplayAlert("Erro", "O SSID e a senha não podem conter '!' nem '|'.", "OK");
                return;
            }

            string deviceId = Preferences.Default.Get("DeviceId", string.Empty);
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                await Application.Current.MainPage.DisplayAlert("Erro", "Nenhum dispositivo salvo.", "OK");
                return;
            }

            // Same reconnect and registration steps as disabling, but no confirmation is asked
            // before writing.
            var device = await _bluetoothService.Adapter.ConnectToKnownDeviceAsync(StorageService.GetBleGuid(deviceId));
            if (device == null)
            {
                await Application.Current.MainPage.DisplayAlert("Erro", "Falha ao reconectar ao dispositivo.", "OK");
                return;
            }

            if (!await _bluetoothService.RegistrarNotificacaoAsync(device))
            {
                await _bluetoothService.SafeDisconnectAsync();
                await Application.Current.MainPage.DisplayAlert("Erro BLE", "Não foi possível registrar característica BLE.", "OK");
                return;
            }

            var termostatos = StorageService.GetThermostats();
            var termostato = termostatos.FirstOrDefault(t => t.Id == deviceId);
            // A device with no stored entry gets a new one, named from the "DeviceName"
            // preference. An existing entry changes only its network name and password and keeps
            // its other fields.
            if (termostato == null)
            {
                termostato = new Termostato
                {
                    Id = deviceId,
                    Apelido = Preferences.Default.Get("DeviceName", string.Empty),
                    NomeRede = SSID,
                    Senha = Password
                };
                termostatos.Add(termostato);
            }
            else
            {
                termostato.NomeRede = SSID;
                termostato.Senha = Password;
            }

            // Saved before sending, so the local list holds the new credentials even when the BLE
            // send fails.
            StorageService.SaveThermostats(termostatos);

            // Example: SSID "Casa", Password "abc123" and Dispositivo "X" give
            // "*|w|Casa!abc123!X|@@". A null Dispositivo leaves the third field empty, giving
            // "*|w|Casa!abc123!|@@".
            string comando = $"*|w|{SSID}!{Password}!{Dispositivo}|@@";

            try
            {
                await _bluetoothService.EnviaComando(comando);
            }
            catch (Exception ex)
            {
                await _bluetoothService.SafeDisconnectAsync();
                await Application.Current.MainPage.DisplayAlert("Erro BLE", ex.Message, "OK");
                return;
            }

            // On success the link is closed and the app returns to the start route, the same as
            // after disabling. On a send error the method has already returned, so the page stays
            // open.
            await _bluetoothService.SafeDisconnectAsync();
            await Shell.Current.GoToAsync("//inicio");
        }
    }
}
