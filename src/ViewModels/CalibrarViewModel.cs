/*
 * Lets the user step a thermostat calibration value, then sends a calibrate or reset command to
 * the saved Bluetooth thermostat over a short-lived connection. Calibracao is clamped and rounded
 * on every set. The reset option follows the difference stored in AppState, and changes to it are
 * relayed to the view. In demonstration mode the constructor only shows an alert and returns, so
 * no command is created and the command properties stay null.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Plugin.BLE.Abstractions;

namespace Privelor.ViewModels;

public class CalibrarViewModel : BaseViewModel
{
    private readonly Services.BluetoothService _bluetoothService;
    private readonly Services.AppState _state;

    private double _calibracao;

    /// <summary>
    /// Hides the base SetProperty with the same compare, store and notify behaviour. Calls made in
    /// this class resolve here.
    /// </summary>
    private new bool SetProperty<T>(ref T backingField, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(backingField, value))
            return false;

        backingField = value;
        OnPropertyChanged(name);
        return true;
    }

    public double Calibracao
    {
        get => _calibracao;
        set
        {
            // Clamps to 0–50 and rounds to one decimal, so repeated 0.1 steps do not drift.
            // Example: 37.0 + 0.1 gives 37.1, and 50.0 + 0.1 stays 50.0.
            var clamped = Math.Round(Math.Max(0, Math.Min(50, value)), 1);
            if (SetProperty(ref _calibracao, clamped))
            {
                OnPropertyChanged(nameof(IsCalibrado));
                (ResetarCommand as Command)?.ChangeCanExecute();
            }
        }
    }

    public double LoadedDifference
    {
        get
        {
            // The stored difference is parsed with the invariant culture and divided by ten; for
            // example, "15" gives 1.5. Missing or unparsable text gives 0, which hides the reset
            // option.
            if (double.TryParse(_state.DiferencaBlueState, NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
                return val / 10.0;
            return 0;
        }
    }

    public string ResetarLabel
    {
        get => $"Resetar => {LoadedDifference:0.#} °C";
    }

    public bool IsResetVisible => Math.Abs(LoadedDifference) != 0;

    public bool IsCalibrado
    {
        // True for any value other than exactly 37.0, the starting value.
        get => Math.Abs(Calibracao - 37.0) > 0;
    }

    public ICommand AumentarCommand { get; }
    public ICommand DiminuirCommand { get; }
    public ICommand ResetarCommand { get; }
    public ICommand CalibrarCommand { get; }
    public ICommand VoltarCommand { get; }

    public CalibrarViewModel(Services.BluetoothService bluetoothService, Services.AppState state)
    {
        _bluetoothService = bluetoothService;
        _state = state;
        if (_state.ModoDemonstracao)
        {
            Microsoft.Maui.Controls.Application.Current!.MainPage!.DisplayAlert(
                "Modo Demonstração",
                "No modo demonstração não é possível calibrar.",
                "OK");
            // Returning here skips the state subscription and every command. The alert is not
            // awaited.
            return;
        }

        // Listen to state changes so view updates when a real device is connected/loaded
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Services.AppState.DiferencaBlueState))
            {
                OnPropertyChanged(nameof(LoadedDifference));
                OnPropertyChanged(nameof(ResetarLabel));
                OnPropertyChanged(nameof(IsResetVisible));
                (ResetarCommand as Command)?.ChangeCanExecute();
            }
        };
        // The step runs on the calling (UI) thread: bound state and CanExecute change there only.
        AumentarCommand = CreateCommand(() => { Calibracao += 0.1; return Task.CompletedTask; });
        DiminuirCommand = CreateCommand(() => { Calibracao -= 0.1; return Task.CompletedTask; });
        // Reset uses IsResetVisible instead of the busy check, so it is enabled only while a
        // nonzero difference is loaded.
        ResetarCommand = CreateCommand(async () =>
        {
            if (!await Microsoft.Maui.Controls.Application.Current!.MainPage!.DisplayAlert("Confirmar", "Deseja resetar a calibração atual?", "Sim", "Não"))
                return;
            await EnviarComandoBleAsync("*|r|0|@@");
        }, () => IsResetVisible);

        CalibrarCommand = CreateCommand(async () =>
        {
            var message = "Deseja calibrar o termostato agora?\n\nAtenção: Por motivo de segurança o limite de calibração será de -5,00°C a +5,00°C.";
            if (!await Microsoft.Maui.Controls.Application.Current!.MainPage!.DisplayAlert("Confirmar Calibração", message, "Sim", "Não"))
                return;
            // Formatted with a dot and at most one decimal whatever the device culture, so 37.1 is
            // sent as "*|c|37.1|@@".
            var tempStr = Calibracao.ToString("0.#", CultureInfo.InvariantCulture);
            await EnviarComandoBleAsync($"*|c|{tempStr}|@@");
        });
        VoltarCommand = new Command(async () => await Microsoft.Maui.Controls.Shell.Current!.GoToAsync("//inicio"));

        // inicialização
        Calibracao = 37.0;
    }

    private async Task EnviarComandoBleAsync(string cmd)
    {
        // Connects with the saved thermostat's Plugin.BLE GUID (BleGuid); DeviceId is its MAC.
        // These exceptions reach CreateCommand without an onError handler.
        var devId = Preferences.Default.Get("DeviceId", string.Empty);
        if (string.IsNullOrWhiteSpace(devId)) throw new InvalidOperationException("Nenhum termostato salvo.");

        var guid = Services.StorageService.GetBleGuid(devId);
        var device = await _bluetoothService.Adapter.ConnectToKnownDeviceAsync(guid)
                     ?? throw new InvalidOperationException("Falha ao reconectar ao termostato.");

        try
        {
            if (!await _bluetoothService.RegistrarNotificacaoAsync(device))
                throw new InvalidOperationException("Não foi possível registrar característica BLE.");

            await _bluetoothService.EnviaComando(cmd);
        }
        finally
        {
            // The link is dropped after each command, also when registering or sending failed;
            // navigation home happens only when every step succeeded.
            await _bluetoothService.SafeDisconnectAsync();
        }
        await Microsoft.Maui.Controls.Shell.Current!.GoToAsync("//inicio");
    }
}
