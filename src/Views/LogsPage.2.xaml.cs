using Microsoft.Maui.Controls;
using System.Text.Json;
using Privelor.Devices;
using Privelor.Helpers;
using Microcharts;
using SkiaSharp;

namespace Privelor.Views;

[QueryProperty(nameof(Tab), "tab")]
public partial class LogsPage : ContentPage
{
	public LogsPage()
	{
		// Builds the XAML layout; named controls stay null until this runs.
		InitializeComponent();
	}
}
