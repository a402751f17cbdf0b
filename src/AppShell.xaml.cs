using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

using Privelor.Messages;
using Privelor.ViewModels;
using Privelor.Services;
using Privelor;

namespace Privelor;

public partial class AppShell : Shell
{
	public Command ProcurarTermostatoCommand { get; }

	public AppShell()
	{
		InitializeComponent();
        #region ProcurarTermostato
        // só habilita o menu se já existir um DeviceId salvo
        var deviceId = Microsoft.Maui.Storage.Preferences.Default
            .Get("DeviceId", string.Empty);
        // This is only the initial state. Later connection messages overwrite it.
        MinhasChocasItem.IsEnabled = !string.IsNullOrWhiteSpace(deviceId);

        // escuta o broadcast disparado por DeviceSelectionViewModel
        WeakReferenceMessenger.Default.Register<DeviceSavedMessage>(this, (r, m) =>
        {
            MinhasChocasItem.IsEnabled = !string.IsNullOrWhiteSpace(m.Value);
        });
        #endregion

        #region Bloquear menu de TERMOSTATO
        // Device-configuration items start disabled until a connection message arrives.
        SetBluetoothOnlyItemsEnabled(false);
        #endregion

        #region Menu PROCURAR TERMOSTATO
        ProcurarTermostatoCommand = new Command(async () =>
        {
            // 1) Navega para a aba Início:
            CurrentItem = Items.FirstOrDefault(item => item.Title == "Início");


            // 2) Dispara o inicio na próxima frame
            await Task.Delay(300); // pausa para garantir que a função InicioPage seja carregada
            // If the page is not ready after 300 ms, the flag is silently not set.
            if (CurrentPage?.BindingContext is InicioViewModel inicioVm)
            {
                inicioVm.DeveProcurarTermostato = true;     // flag
            }

            // 3) Fecha o menu
            await Task.Delay(100); // pausa antes de fechar o menu
            Shell.Current.FlyoutIsPresented = false;
        });
        #endregion

        #region Bloquear menu de TERMOSTATO
        // —–– só Bluetooth habilita Configurar et al. —––
        void SetBluetoothOnlyItemsEnabled(bool enabled)
        {
            ConfigurarItem.IsEnabled = enabled;
            CalibrarItem.IsEnabled = enabled;
            TipoFuncItem.IsEnabled = enabled;
            HabilitarWifiItem.IsEnabled = enabled;
            TestarFuncItem.IsEnabled = enabled;
        }
        #endregion

        #region Bloquear menus TERMOSTATO
        // The XAML menu item binds to ProcurarTermostatoCommand through the Shell's
        // BindingContext. The command is assigned above this line and raises no change
        // notification, so it must exist before the context is set.
        BindingContext = this;
        WeakReferenceMessenger.Default.Register<ConnectionStatusChangedMessage>(this, (r, m) =>
        {
            var state = IPlatformApplication.Current.Services.GetService<AppState>();
            bool isDemo = state?.ModoDemonstracao == true;

            // In demo mode the in-use runtime id replaces the saved preference. Here state cannot
            // be null, because isDemo is true only when state exists.
            var deviceId = !isDemo
                ? Preferences.Default.Get("DeviceId", string.Empty)
                : state!.DeviceIdEmUso;              // <— em demo, use o runtime

            bool isNoDevice = string.IsNullOrWhiteSpace(deviceId);

            // habilitar menus por demonstração
            if (isDemo)
            {
                HabilitarTodosMenus(true);
                return;
            }    
            // desabilitar menus por chocadeira não pareada
            else if (isNoDevice)
            {
                HabilitarTodosMenus(false);
                return;
            }

            // habilitar menus por conexao bluetooth
            bool isBluetooth = m.Value == "bluetooth"; // habilitar menus por conexao bluetooth
            // Any value other than "bluetooth" counts as Wi-Fi. This makes the
            // device-configuration items Bluetooth-only.
            if (isBluetooth)
            {
                HabilitarTodosMenus(isBluetooth);
                return;
            }

            // habilitar menus por conexao wifi
            HabilitarMenusWifi();

        });
        #endregion
    }


        private void HabilitarTodosMenus(bool enabled)
        {
            ConfigurarItem.IsEnabled = enabled;
            CalibrarItem.IsEnabled = enabled;
            TipoFuncItem.IsEnabled = enabled;
            HabilitarWifiItem.IsEnabled = enabled;
            TestarFuncItem.IsEnabled = enabled;
            LogsItem.IsEnabled = enabled;
            MeusTermostatosItem.IsEnabled = enabled;
            MinhasChocasItem.IsEnabled = enabled;
        }

        /// <summary>
        /// Wi-Fi keeps the logs, thermostat and hatch pages but blocks device configuration.
        /// </summary>
        private void HabilitarMenusWifi()
        {
            ConfigurarItem.IsEnabled = false;
            CalibrarItem.IsEnabled = false;
            TipoFuncItem.IsEnabled = false;
            HabilitarWifiItem.IsEnabled = false;
            TestarFuncItem.IsEnabled = false;
            LogsItem.IsEnabled = true;
            MeusTermostatosItem.IsEnabled = true;
            MinhasChocasItem.IsEnabled = true;
        }

}
