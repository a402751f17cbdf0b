/*
 * A page that uses its injected view model as binding context and sends the back button to the
 * inicio route.
 */
using Privelor.ViewModels;

namespace Privelor.Views;

public partial class TipoFuncionamentoPage : ContentPage
{
    public TipoFuncionamentoPage(TipoFuncionamentoViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    protected override bool OnBackButtonPressed()
    {
        Shell.Current.GoToAsync("//inicio");
        // Returning true cancels the default back navigation, leaving only the unawaited Shell
        // route change.
        return true;
    }
}
