/*
 * Shows a list of environmental log records and gap markers, building each item's visuals in code
 * rather than in XAML. The constructor installs a template selector with a record template and a
 * gap template, sets the injected view model as the binding context and starts its load command. A
 * "tab" query value of "logs" switches the view model to its logs tab. The hardware back button is
 * intercepted and sends the user to the "//inicio" shell route instead.
 */
using Microsoft.Maui.Controls.Shapes;
using Privelor.Helpers;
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
            // The value is stored whatever it is, but only the exact string "logs" triggers a tab
            // change.
            _tab = value;
            if (_tab == "logs")
            {
                // If the binding context is not yet a LogsViewModel when the query value arrives,
                // the tab command is skipped and is not retried later.
                if (BindingContext is LogsViewModel vm)
                    vm.SelectLogsTabCommand.Execute(null);
            }
        }
    }
    public LogsPage(LogsViewModel vm)
    {
        InitializeComponent();
        // The record template is built once here, while the gap template receives a factory that
        // creates a fresh view for each gap item.
        LogsCollection.ItemTemplate = new LogItemTemplateSelector
        {
            LogRecordTemplate = CreateEnvRecordTemplate(),
            GapTemplate = new DataTemplate(CreateGapItemView)
        };
        BindingContext = vm;
        // The returned task is not awaited, so the constructor returns while loading may still be
        // running.
        vm.LoadCommand.ExecuteAsync(null);
    }

    protected override bool OnBackButtonPressed()
    {
        // Navega a inicio.
        Shell.Current.GoToAsync("//inicio");
        // Returning true cancels the default back navigation; the shell navigation above runs
        // without being awaited.
        return true;
    }

    // Modelo de item para os registros ambientais (temperatura e umidade)
    private DataTemplate CreateEnvRecordTemplate()
    {
        return new DataTemplate(() =>
        {
            var timestampLabel = new Label { TextColor = Colors.Black };
            // Paths start at "Record", so each item is expected to expose the reading through a
            // Record property. The format gives day/month/two-digit year and 24-hour time.
            timestampLabel.SetBinding(Label.TextProperty, new Binding("Record.Timestamp", stringFormat: "{0:dd/MM/yy HH:mm}"));

            var temperatureEllipse = new Ellipse();
            // The resource is looked up each time an item view is created; if it is missing or is
            // not an IValueConverter, the binding gets no converter.
            temperatureEllipse.SetBinding(Shape.FillProperty, new Binding("Record", converter: FindResource("TemperaturaCorConverter") as IValueConverter));

            var temperatureIndicator = new Grid { WidthRequest = 22, HeightRequest = 22 };
            temperatureIndicator.Children.Add(temperatureEllipse);

            var temperatureLabel = new Label { TextColor = Colors.Black };
            // F1 rounds to one decimal, so 23.46 shows as "Temperatura: 23.5 °C" under a culture
            // that uses a point as decimal separator.
            temperatureLabel.SetBinding(Label.TextProperty, new Binding("Record.Temperature", stringFormat: "Temperatura: {0:F1} °C"));

            var temperatureRow = new HorizontalStackLayout
            {
                Spacing = 8,
                VerticalOptions = LayoutOptions.Center
            };
            temperatureRow.Children.Add(temperatureIndicator);
            temperatureRow.Children.Add(temperatureLabel);

            var humidityEllipse = new Ellipse();
            humidityEllipse.SetBinding(Shape.FillProperty, new Binding("Record", converter: FindResource("UmidadeCorConverter") as IValueConverter));

            var humidityIndicator = new Grid { WidthRequest = 22, HeightRequest = 22 };
            humidityIndicator.Children.Add(humidityEllipse);

            var humidityLabel = new Label { TextColor = Colors.Black };
            humidityLabel.SetBinding(Label.TextProperty, new Binding("Record.Humidity", stringFormat: "Umidade: {0:F1} %"));

            var humidityRow = new HorizontalStackLayout
            {
                Spacing = 8,
                VerticalOptions = LayoutOptions.Center
            };
            humidityRow.Children.Add(humidityIndicator);
            humidityRow.Children.Add(humidityLabel);

            var content = new VerticalStackLayout { Spacing = 4 };
            content.Children.Add(timestampLabel);
            content.Children.Add(temperatureRow);
            content.Children.Add(humidityRow);

            return new Border
            {
                Stroke = Brush.DarkOrange,
                StrokeThickness = 1,
                BackgroundColor = Colors.White,
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 0, 8),
                HeightRequest = 100,
                Content = content
            };
        });
    }

    // Procura o recurso na página e, em seguida, na aplicação
    private object? FindResource(string key)
    {
        // Page resources are checked first, so a page-level key takes precedence over an
        // application-level key with the same name.
        if (Resources.TryGetValue(key, out var value))
            return value;

        // When Application.Current is null the expression yields null, and comparing with true
        // treats that as not found.
        if (Application.Current?.Resources.TryGetValue(key, out value) == true)
            return value;

        return null;
    }

    private static object CreateGapItemView()
    {
        var icon = new Label
        {
            Text = "⚠",
            FontSize = 28,
            TextColor = Colors.OrangeRed
        };
        // The icon sits in column 0 and the text in column 1; the third Auto column holds no child
        // here.
        Grid.SetColumn(icon, 0);

        var gapLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            FontSize = 14,
            TextColor = Color.FromArgb("#333333"),
            VerticalOptions = LayoutOptions.Center
        };
        // The binding path is relative to the gap item that is the view's binding context.
        gapLabel.SetBinding(Label.TextProperty, nameof(GapItem.GapFormatado));
        Grid.SetColumn(gapLabel, 1);

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            VerticalOptions = LayoutOptions.Center
        };
        grid.Children.Add(icon);
        grid.Children.Add(gapLabel);

        return new Border
        {
            Stroke = new SolidColorBrush(Colors.Orange),
            StrokeThickness = 1,
            BackgroundColor = Color.FromArgb("#FFF8E1"),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 12),
            Content = grid
        };
    }
}
