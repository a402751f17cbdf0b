/*
 * A page that gets its view model through the constructor, runs its load command each time it
 * appears, and sends the back button to the start route.
 */
using Privelor.ViewModels;

namespace Privelor.Views;

public partial class ChocasPage : ContentPage
{
    public ChocasPage(ChocasViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    private ChocasViewModel? Vm => BindingContext as ChocasViewModel;

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (Vm?.LoadCommand.CanExecute(null) == true) Vm.LoadCommand.Execute(null);
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true cancels the default back navigation; the route change starts without
        // being awaited.
        Shell.Current.GoToAsync("//inicio"); return true;
    }
}
