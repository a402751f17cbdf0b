using Privelor.Helpers;

namespace Privelor.Views;

[QueryProperty(nameof(Tab), "tab")]
public partial class LogsPage : ContentPage
{
    public string Tab
    {
        set
        {
            // Matching is case-insensitive, so "Gaps" and "GAPS" pick the same tab; any other
            // value leaves the current choice unchanged.
            switch (value.ToLower())
            {
                case "logs":
                    rbLogs.IsChecked = true;
                    break;
                case "gaps":
                    rbGaps.IsChecked = true;
                    break;
            }
        }
    }

    private static object CreateGapItemView()
    {
        var icon = new Label
        {
            Text = "⚠",
            FontSize = 28,
            TextColor = Colors.OrangeRed
        };
        Grid.SetColumn(icon, 0);

        var gapLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            FontSize = 14,
            TextColor = Color.FromArgb("#333333"),
            VerticalOptions = LayoutOptions.Center
        };
        // The text comes from the view's binding context, so each card shows GapFormatado of the
        // GapItem it is bound to.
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

        // Only the bottom margin is set, spacing stacked cards 12 apart.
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
