/*
 * Page that reloads its view model each time it appears, sends the hardware back button to
 * //inicio, and drops entry focus after a save tap.
 */
using Privelor.ViewModels;
using Microsoft.Maui.Layouts;

namespace Privelor.Views;

public partial class TermostatosPage : ContentPage
{
    /// <summary>
    /// Null when the binding context is not this view model type, hence the null-conditional Load
    /// call.
    /// </summary>
    TermostatosViewModel vm => BindingContext as TermostatosViewModel;

    public TermostatosPage(TermostatosViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;

    }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        vm?.Load();
    }
    protected override bool OnBackButtonPressed()
    {
        //Android back
        Shell.Current.GoToAsync("//inicio");
        // Returning true stops the default back navigation, so only the Shell route change
        // happens.
        return true;
    }
    void OnSalvarClicked(object sender, EventArgs e)
    {
        if (sender is Button button)
        {
            // Climbs from the button to its layout, then to the item layout that holds the named
            // entry.
            if (button.Parent is Layout buttonLayout && buttonLayout.Parent is Layout itemLayout)
            {
                itemLayout.FindByName<Entry>("ApelidoEntry")?.Unfocus();
            }
        }
    }
}
