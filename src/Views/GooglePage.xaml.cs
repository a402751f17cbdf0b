using Privelor.ViewModels;

namespace Privelor.Views;

public partial class GooglePage : ContentPage
{
    public GooglePage(GoogleViewModel vm)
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
