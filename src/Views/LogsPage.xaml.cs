using Privelor.ViewModels;

namespace Privelor.Views;

[QueryProperty(nameof(Tab), "tab")]
public partial class LogsPage : ContentPage
{
    private string _tab;
    public string Tab
    {
        get => _tab;
        set
        {
            _tab = value;
            if (_tab == "logs")
            {
                // Only switches once BindingContext holds a LogsViewModel; otherwise the tab is
                // just stored.
                if (BindingContext is LogsViewModel vm)
                    vm.SelectLogsTabCommand.Execute(null);
            }
        }
    }
    public LogsPage(LogsViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
        vm.LoadCommand.ExecuteAsync(null);
    }

    protected override bool OnBackButtonPressed()
    {
        // Navega a inicio.
        Shell.Current.GoToAsync("//inicio");
        // Returning true suppresses the default back navigation.
        return true;
    }
}
