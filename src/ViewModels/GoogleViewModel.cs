/*
 * Offers two ways back to the start route: one first switches the shared AppState into
 * demonstration mode and marks the device in use, the other just navigates.
 */
using System.Windows.Input;
using Privelor.Services;
using Microsoft.Maui.Controls;

namespace Privelor.ViewModels
{
    public class GoogleViewModel : BaseViewModel
    {
        private readonly AppState _state;

        public ICommand EntrarModoDemonstracaoCommand { get; }
        public ICommand VoltarCommand { get; }

        public GoogleViewModel(AppState state)
        {
            _state = state;

            EntrarModoDemonstracaoCommand = new Command(async () =>
            {
                IsBusy = true;

                // With this flag set, the configuration save refuses to store or send anything.
                _state.ModoDemonstracao = true;
                _state.DeviceIdEmUso = "Google";
                _state.DeviceNameEmUso = "Google";

                await Shell.Current.GoToAsync("//inicio");
                IsBusy = false;
            });

            VoltarCommand = new Command(async () =>
            {
                await Shell.Current.GoToAsync("//inicio");
            });
        }
    }

}
