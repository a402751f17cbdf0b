namespace Privelor.Views;

public partial class SobrePage : ContentPage
{
    public SobrePage()
    {
        InitializeComponent();
    }

    protected override bool OnBackButtonPressed()
    {
        Shell.Current.GoToAsync("//inicio");
        // True impede o voltar padrão do Android; a rota acima o substitui.
        return true;
    }
}
