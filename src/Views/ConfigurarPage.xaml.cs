/*
 * Code-behind for a configuration page: it binds a ConfigurarViewModel, starts a Bluetooth scan
 * with "privelor" each time the page appears, and sends the hardware back button to the "//inicio"
 * route. The fine-adjust buttons share one press-and-hold mechanism. A press runs the matching
 * command once, then repeats it on the main thread every 100 ms after a 500 ms pause. Releasing
 * cancels the shared token source, which ends the repeating.
 */
using Privelor.Services;
using Privelor.ViewModels;
using Microsoft.Maui.Controls;

namespace Privelor.Views;

public partial class ConfigurarPage : ContentPage
{
    private readonly BluetoothService _bluetoothService;
    /// <summary>
    /// Shared by every fine-adjust button; replaced on each press and set to null on release, so at
    /// most one repeat loop is live.
    /// </summary>
    private CancellationTokenSource? _repeatCts;

    public ConfigurarPage(ConfigurarViewModel viewModel, BluetoothService bluetoothService)
    {
        InitializeComponent();
        BindingContext    = viewModel;
        _bluetoothService = bluetoothService;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Not awaited, so the page shows at once; the scan is started again on every appearance.
        _ = _bluetoothService.StartScanAsync("privelor");
    }

    protected override bool OnBackButtonPressed()
    {
        _ = Shell.Current.GoToAsync("//inicio");
        // Returning true marks the press as handled, so only the Shell route change happens, not
        // the default back navigation.
        return true;
    }

    /// <summary>
    /// Null if the binding context is some other type; the handlers use ! and expect it to be set.
    /// </summary>
    private ConfigurarViewModel? ViewModel => BindingContext as ConfigurarViewModel;

    // -------------------------------------------------------
    // Repetição enquanto o botão estiver pressionado
    // -------------------------------------------------------
    private void StartRepeating(Action action)
    {
        // Cancels an earlier loop that was never released, so two presses cannot run two loops.
        _repeatCts?.Cancel();
        _repeatCts = new CancellationTokenSource();
        var ct = _repeatCts.Token;

        // executa imediatamente na primeira pressão
        action();

        // The loop waits on a thread-pool thread; every step after the first is posted to the
        // main thread, where the command changes bound state.
        _ = Task.Run(async () =>
        {
            // Cancelling during either delay throws OperationCanceledException, which is caught so
            // the loop ends quietly.
            try
            {
                await Task.Delay(500, ct); // aguarda 500ms antes de começar a repetir
                // Held for about 1 s, this gives one immediate run plus repeats near 500, 600 …
                // 1000 ms.
                while (!ct.IsCancellationRequested)
                {
                    MainThread.BeginInvokeOnMainThread(action);
                    await Task.Delay(100, ct); // repete a cada 100ms
                }
            }
            catch (OperationCanceledException) { }
        }, ct);
    }

    // -------------------------------------------------------
    // Botões de ajuste fino — repetição enquanto pressionados
    // -------------------------------------------------------
    private void OnDecreaseTempFinePressed(object sender, EventArgs e)
        => StartRepeating(() => ViewModel!.DecreaseTempFineCommand.Execute(null));

    private void OnIncreaseTempFinePressed(object sender, EventArgs e)
        => StartRepeating(() => ViewModel!.IncreaseTempFineCommand.Execute(null));

    private void OnDecreaseHumFinePressed(object sender, EventArgs e)
        => StartRepeating(() => ViewModel!.DecreaseHumFineCommand.Execute(null));

    private void OnIncreaseHumFinePressed(object sender, EventArgs e)
        => StartRepeating(() => ViewModel!.IncreaseHumFineCommand.Execute(null));

    private void OnDecreaseOffFinePressed(object sender, EventArgs e)
        => StartRepeating(() => ViewModel!.DecreaseOffFineCommand.Execute(null));

    private void OnIncreaseOffFinePressed(object sender, EventArgs e)
        => StartRepeating(() => ViewModel!.IncreaseOffFineCommand.Execute(null));

    private void OnDecreaseOnFinePressed(object sender, EventArgs e)
        => StartRepeating(() => ViewModel!.DecreaseOnFineCommand.Execute(null));

    private void OnIncreaseOnFinePressed(object sender, EventArgs e)
        => StartRepeating(() => ViewModel!.IncreaseOnFineCommand.Execute(null));

    // Para a repetição quando o dedo é levantado
    private void OnButtonReleased(object sender, EventArgs e)
    {
        // Safe to call with no active loop; clearing the field lets the next press start fresh.
        _repeatCts?.Cancel();
        _repeatCts = null;
    }
}
