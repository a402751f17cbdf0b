using Privelor.ViewModels;
using Microsoft.Maui.Controls;

namespace Privelor.Views;
public partial class CadastrarChocasPage : ContentPage
{
    public CadastrarChocasPage(CadastrarChocasViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

 /// <summary>
 /// The Shell navigation is started without being awaited, so the handler returns before it
 /// completes.
 /// </summary>
 protected override bool OnBackButtonPressed()
    {
        // Volta para a página anterior na aplicação
        Shell.Current.GoToAsync("..");

        // Indica que o evento foi tratado pela página
        return true;
    }
}
