using Privelor.ViewModels;

namespace Privelor.Views;

public partial class HabilitarWifiPage : ContentPage
{
    public HabilitarWifiPage(HabilitarWifiViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    protected override bool OnBackButtonPressed()
    {
        Shell.Current.GoToAsync("//inicio");
        // True impede o voltar padrão do Android; a rota acima o substitui.
        return true;
    }
}
