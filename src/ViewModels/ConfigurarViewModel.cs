/*
 * Edits a thermostat's temperature and humidity setpoints and two motor times, starting from
 * strings held in the shared AppState and falling back to fixed defaults when they don't parse.
 * Step commands move each value by a fixed increment and clamp it to the public limits. Saving
 * refuses in demonstration mode; otherwise it reconnects to the stored device over Bluetooth,
 * registers notifications, writes the values back into AppState as strings and sends them as one
 * delimited command. The link is then dropped in a finally block before navigating to the start
 * page.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using Privelor.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace Privelor.ViewModels
{
    public class ConfigurarViewModel : BaseViewModel
    {
        /// <summary>
        /// Used only by the save path, for the adapter, notification registration, sending and
        /// disconnecting.
        /// </summary>
        private readonly BluetoothService _bluetoothService;
        /// <summary>
        /// Shared state: read in the constructor for the starting values, written on save, and the
        /// source of the demonstration-mode flag.
        /// </summary>
        private readonly AppState _state;

        /// <summary>
        /// The values being edited live only here until a save passes notification registration.
        /// </summary>
        private double _setpointTemperaturaBlue;
        private double _setpointUmidadeBlue;
        private int _tempoMotorParadoBlue;
        private int _tempoMotorLigadoBlue;

        // =========================
        // LIMITES VISUAIS
        // =========================
        public const double MinTemperature = 10;
        public const double MaxTemperature = 40;

        public const double MinHumidity = 10;
        public const double MaxHumidity = 100;

        /// <summary>
        /// Both motor times are whole numbers, stepped by 1, unlike the setpoints, which step by
        /// 0.1.
        /// </summary>
        public const int MinMotorOnTime = 1;
        public const int MaxMotorOnTime = 60;

        public const int MinMotorOffTime = 1;
        public const int MaxMotorOffTime = 12;

        // =========================
        // PROPRIEDADES
        // =========================
        public double SetpointTemperaturaBlue
        {
            get => _setpointTemperaturaBlue;
            set => SetProperty(ref _setpointTemperaturaBlue, value);
        }

        public double SetpointUmidadeBlue
        {
            get => _setpointUmidadeBlue;
            set => SetProperty(ref _setpointUmidadeBlue, value);
        }

        public int TempoMotorParadoBlue
        {
            get => _tempoMotorParadoBlue;
            set => SetProperty(ref _tempoMotorParadoBlue, value);
        }

        public int TempoMotorLigadoBlue
        {
            get => _tempoMotorLigadoBlue;
            set => SetProperty(ref _tempoMotorLigadoBlue, value);
        }

        // =========================
        // COMANDOS
        // =========================
        public ICommand VoltarCommand { get; }

        public ICommand IncreaseTempFineCommand { get; }
        public ICommand DecreaseTempFineCommand { get; }

        public ICommand IncreaseHumFineCommand { get; }
        public ICommand DecreaseHumFineCommand { get; }

        public ICommand IncreaseOffFineCommand { get; }
        public ICommand DecreaseOffFineCommand { get; }

        public ICommand IncreaseOnFineCommand { get; }
        public ICommand DecreaseOnFineCommand { get; }

        public ICommand SaveCommand { get; }

        // =========================
        // CONSTRUTOR
        // =========================
        public ConfigurarViewModel(
            BluetoothService bluetoothService,
            AppState state)
        {
            _bluetoothService = bluetoothService;
            _state = state;

            // Stored setpoints are strings written with the invariant culture, so parsing with it
            // accepts a dot decimal on any device locale; missing or unparseable text gives the
            // default 37.7.
            if (!double.TryParse(
                _state.SetpointTemperaturaBlueState,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var temp))
            {
                temp = 37.7;
            }

            if (!double.TryParse(
                _state.SetpointUmidadeBlueState,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var hum))
            {
                hum = 60.0;
            }

            // Motor times parse with the current culture; on failure the defaults are 8 for
            // stopped and 2 for running.
            if (!int.TryParse(
                _state.TempoMotorParadoBlueState,
                out var paradoInicial))
            {
                paradoInicial = 8;
            }

            if (!int.TryParse(
                _state.TempoMotorLigadoBlueState,
                out var ligadoInicial))
            {
                ligadoInicial = 2;
            }

            // These starting values are not clamped; only the step commands apply the limits.
            SetpointTemperaturaBlue = temp;
            SetpointUmidadeBlue = hum;
            TempoMotorParadoBlue = paradoInicial;
            TempoMotorLigadoBlue = ligadoInicial;

            VoltarCommand = new Command(async () =>
            {
                await Shell.Current.GoToAsync("//inicio");
            });

            IncreaseTempFineCommand = new Command(() =>
            {
                // Adds 0.1 and caps at the maximum: 39.95 + 0.1 = 40.05 becomes 40.
                SetpointTemperaturaBlue =
                    Math.Min(SetpointTemperaturaBlue + 0.1, MaxTemperature);
            });

            DecreaseTempFineCommand = new Command(() =>
            {
                // Subtracts 0.1 and floors at the minimum: 10.05 - 0.1 = 9.95 becomes 10.
                SetpointTemperaturaBlue =
                    Math.Max(SetpointTemperaturaBlue - 0.1, MinTemperature);
            });

            IncreaseHumFineCommand = new Command(() =>
            {
                SetpointUmidadeBlue =
                    Math.Min(SetpointUmidadeBlue + 0.1, MaxHumidity);
            });

            DecreaseHumFineCommand = new Command(() =>
            {
                SetpointUmidadeBlue =
                    Math.Max(SetpointUmidadeBlue - 0.1, MinHumidity);
            });

            IncreaseOffFineCommand = new Command(() =>
            {
                // Stays within 1 to 12: at 12 an increase leaves the value at 12.
                TempoMotorParadoBlue =
                    Math.Min(TempoMotorParadoBlue + 1, MaxMotorOffTime);
            });

            DecreaseOffFineCommand = new Command(() =>
            {
                TempoMotorParadoBlue =
                    Math.Max(TempoMotorParadoBlue - 1, MinMotorOffTime);
            });

            IncreaseOnFineCommand = new Command(() =>
            {
                TempoMotorLigadoBlue =
                    Math.Min(TempoMotorLigadoBlue + 1, MaxMotorOnTime);
            });

            DecreaseOnFineCommand = new Command(() =>
            {
                TempoMotorLigadoBlue =
                    Math.Max(TempoMotorLigadoBlue - 1, MinMotorOnTime);
            });

            // Wraps the async save in a command built by the base class.
            SaveCommand = CreateCommand(ExecuteSaveAsync);
        }

        // =========================
        // SALVAR FINAL
        // =========================
        private async Task ExecuteSaveAsync()
        {
            // In demonstration mode nothing is stored or sent; the user is told and stays on the
            // page.
            if (_state.ModoDemonstracao)
            {
                await Application.Current!.MainPage!.DisplayAlert(
                    "Modo Demonstração",
                    "No modo demonstração não é possível salvar as configurações.",
                    "OK");
                return;
            }

            // An empty or whitespace preference aborts with an exception before any Bluetooth
            // work.
            var deviceIdStr = Preferences.Default.Get("DeviceId", string.Empty);

            if (string.IsNullOrWhiteSpace(deviceIdStr))
                throw new InvalidOperationException("Nenhum termostato salvo.");

            // DeviceId is the MAC; the connection uses the saved thermostat's Plugin.BLE GUID.
            var deviceId = StorageService.GetBleGuid(deviceIdStr);

            // The connection is made outside the try, so a null result throws without reaching
            // SafeDisconnectAsync.
            var device = await _bluetoothService.Adapter.ConnectToKnownDeviceAsync(deviceId);

            if (device == null)
                throw new InvalidOperationException("Falha ao reconectar ao termostato.");

            try
            {
                // If registration reports failure, the exception skips the state update and the
                // send.
                var notificationOk = await _bluetoothService.RegistrarNotificacaoAsync(device);

                if (!notificationOk)
                    throw new InvalidOperationException("Não foi possível registrar notificações BLE.");

                // Atualiza estado global
                _state.SetpointTemperaturaBlueState = SetpointTemperaturaBlue.ToString(CultureInfo.InvariantCulture);
                _state.SetpointUmidadeBlueState = SetpointUmidadeBlue.ToString(CultureInfo.InvariantCulture);

                // The non-Blue setpoint entries get the same values, so other readers of AppState
                // see the new setpoints.
                _state.SetpointTemperaturaState = SetpointTemperaturaBlue.ToString(CultureInfo.InvariantCulture);
                _state.SetpointUmidadeState = SetpointUmidadeBlue.ToString(CultureInfo.InvariantCulture);

                _state.TempoMotorParadoBlueState = TempoMotorParadoBlue.ToString();
                _state.TempoMotorLigadoBlueState = TempoMotorLigadoBlue.ToString();

                // "0.#" keeps at most one decimal and drops a trailing zero: 37.7 gives "37.7" and
                // 60.0 gives "60".
                var temp = SetpointTemperaturaBlue.ToString("0.#", CultureInfo.InvariantCulture);
                var hum = SetpointUmidadeBlue.ToString("0.#", CultureInfo.InvariantCulture);

                // Temperature 37.7, humidity 60, stopped 8 and running 2 give "*|p|37.7!60!8!2|@",
                // the four values separated by '!' inside the framing.
                var comando = $"*|p|{temp}!{hum}!{TempoMotorParadoBlue}!{TempoMotorLigadoBlue}|@";

                await _bluetoothService.EnviaComando(comando);
            }
            finally
            {
                // The link is dropped after the command, also when registering or sending failed,
                // and then the view returns to the start page.
                await _bluetoothService.SafeDisconnectAsync();
            }

            // Reached only when saving finished without an exception.
            await Shell.Current.GoToAsync("//inicio");
        }
    }
}
