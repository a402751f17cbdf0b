/*
 * Page bound to an injected view model, whose back button jumps to the inicio route.
 */
namespace Privelor.Views;
using Privelor.ViewModels;
using Colors = Microsoft.Maui.Graphics.Colors;

public partial class TestarPage : ContentPage
{
	public TestarPage(TestarViewModel vm)
	{
		InitializeComponent();

        this.BindingContext = vm;
    }

    protected override bool OnBackButtonPressed()
    {
        Shell.Current.GoToAsync("//inicio");
        // Returning true cancels the default back navigation.
        return true;
    }
}
