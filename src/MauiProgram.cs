/*
 * Builds the MAUI app. It sets the App root and SkiaSharp and Microcharts rendering, adds the two
 * OpenSans fonts, registers the services, view models and pages in the dependency container, and
 * registers the Shell routes used for navigation by name.
 */
using Privelor.Platforms.Android;
using Privelor.Services;
using Privelor.ViewModels;
using Privelor.Views;
using Microcharts;
using Microcharts.Maui;
using Microsoft.Extensions.Logging;
using SkiaSharp.Views.Maui.Controls.Hosting;

namespace Privelor;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseSkiaSharp()
            .UseMicrocharts()
            .ConfigureFonts(fonts =>
            {
                // The second argument is the alias that XAML and styles use to refer to each font
                // file.
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });

        // Registrar serviços
        builder.Services.AddSingleton<BluetoothService>();
        builder.Services.AddSingleton<FirebaseService>();
        builder.Services.AddSingleton<AppState>();
        builder.Services.AddSingleton<IWifiService, WifiService_Android>();

        // Registrar ViewModels
        builder.Services.AddTransient<InicioViewModel>();
        builder.Services.AddTransient<ConfigurarViewModel>();
        builder.Services.AddTransient<CalibrarViewModel>();
        builder.Services.AddTransient<TermostatosViewModel>();
        builder.Services.AddTransient<HabilitarWifiViewModel>();
        builder.Services.AddTransient<TipoFuncionamentoViewModel>();
        builder.Services.AddTransient<TestarViewModel>();
        builder.Services.AddTransient<ChocasViewModel>();
        builder.Services.AddTransient<CadastrarChocasViewModel>();
        builder.Services.AddTransient<LogsViewModel>();
        builder.Services.AddTransient<GoogleViewModel>();

        // Registrar Pages
        builder.Services.AddTransient<InicioPage>();
        builder.Services.AddTransient<ConfigurarPage>();
        builder.Services.AddTransient<CalibrarPage>();
        builder.Services.AddTransient<TermostatosPage>();
        builder.Services.AddTransient<HabilitarWifiPage>();
        builder.Services.AddTransient<TipoFuncionamentoPage>();
        builder.Services.AddTransient<TestarPage>();
        builder.Services.AddTransient<ChocasPage>();
        builder.Services.AddTransient<CadastrarChocasPage>();
        builder.Services.AddTransient<LogsPage>();
        builder.Services.AddTransient<GooglePage>();
        builder.Services.AddTransient<SobrePage>();

        // Registrar rotas
        Routing.RegisterRoute("ConfigurarPage", typeof(ConfigurarPage));
        Routing.RegisterRoute("CalibrarPage", typeof(CalibrarPage));
        Routing.RegisterRoute("TermostatosPage", typeof(TermostatosPage));
        Routing.RegisterRoute("HabilitarWifiPage", typeof(HabilitarWifiPage));
        Routing.RegisterRoute("TipoFuncionamentoPage", typeof(TipoFuncionamentoPage));
        Routing.RegisterRoute("TestarPage", typeof(TestarPage));
        Routing.RegisterRoute("ChocasPage", typeof(ChocasPage));
        Routing.RegisterRoute("CadastrarChocasPage", typeof(CadastrarChocasPage));
        Routing.RegisterRoute("LogsPage", typeof(LogsPage));
        Routing.RegisterRoute("GooglePage", typeof(GooglePage));
        Routing.RegisterRoute("SobrePage", typeof(SobrePage));

        return builder.Build();
    }
}
