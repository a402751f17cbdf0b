// Stand-in for the Microcharts.Maui package: the ChartView that shows a chart and the builder
// registration. No renderer is rebuilt.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
namespace Microcharts.Maui
{
    public class ChartView : View
    {
        public static readonly BindableProperty ChartProperty =
            BindableProperty.Create(nameof(Chart), typeof(Chart), typeof(ChartView));

        public Chart Chart
        {
            get => (Chart)GetValue(ChartProperty);
            set => SetValue(ChartProperty, value);
        }
    }

    public static class MicrochartsExtensions
    {
        public static MauiAppBuilder UseMicrocharts(this MauiAppBuilder builder) => builder;
    }
}
