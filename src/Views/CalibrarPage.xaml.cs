/*
 * Lets the user press and hold a button to move the view model's calibration down or up in 0.1
 * steps. A press applies one step at once and starts a background loop that repeats it until
 * release, when the shared token source is cancelled. Back navigation goes to the "//inicio" route
 * instead.
 */
using Privelor.ViewModels;
using Privelor.Services;
using Plugin.BLE.Abstractions.Contracts;

namespace Privelor.Views
{
    public partial class CalibrarPage : ContentPage
    {
        private readonly BluetoothService _bluetoothService;
        private CancellationTokenSource _cts;
        public CalibrarPage(CalibrarViewModel vm, BluetoothService bluetoothService, FirebaseService firebaseService)
        {
            InitializeComponent();
            BindingContext = vm;
            _bluetoothService = bluetoothService;

        }
        private void StartRepeating(Action action)
        {
            // Cancelling an earlier loop first keeps two holds from stepping together.
            _cts?.Cancel();
            // The loop watches this local source, so it stops when this instance is cancelled even
            // after the field is replaced.
            var cts = new CancellationTokenSource();
            _cts = cts;

            // Executa a ação imediatamente ao pressionar
            action();

            Task.Run(async () =>
            {
                try
                {
                    while (!cts.IsCancellationRequested)
                    {
                        // Repeats every 150 ms while held; one second adds six more 0.1 steps
                        // after the first. Each step runs on the main thread, where the bound
                        // value lives.
                        await Task.Delay(150, cts.Token);
                        MainThread.BeginInvokeOnMainThread(action);
                    }
                }
                catch (TaskCanceledException) { }
            }, cts.Token);
        }

        private void OnDiminuirPressed(object sender, EventArgs e)
        {
            StartRepeating(() => ((CalibrarViewModel)BindingContext).Calibracao -= 0.1);
        }

        private void OnAumentarPressed(object sender, EventArgs e)
        {
            StartRepeating(() => ((CalibrarViewModel)BindingContext).Calibracao += 0.1);
        }

        private void OnButtonReleased(object sender, EventArgs e)
        {
            _cts?.Cancel();
            _cts = null;

        }
        protected override bool OnBackButtonPressed()
        {
            Shell.Current.GoToAsync("//inicio");
            // Returning true stops the default back action, so only the Shell navigation runs.
            return true;
        }

    }
}
