using System.Text.Json;
using Privelor.Helpers;
using Privelor.Models;

namespace Privelor.Views;

[QueryProperty(nameof(Tab), "tab")]
public partial class LogsPage : ContentPage
{
    private List<LogRecordItem> rawTemperatureItems = new();
    private List<LogRecordItem> rawHumidityItems = new();

    // Current filter state
    private string currentTimeRangeFilter = "All";
    private TimeSpan selectedTimeOfDay = TimeSpan.Zero;
    private DateTime? customStartDate;
    private DateTime? customEndDate;

    public LogsPage()
    {
        // Must run first: it creates TimeOfDayPicker and the other named controls used below.
        InitializeComponent();

        // Set default time to 12:00 AM.
        TimeOfDayPicker.Time = TimeSpan.Zero;

        // Update filter label.
        UpdateFilterStatusLabel();

        // Load logs and apply filters.
        LoadDeviceLogs();
    }
    /// <summary>
    /// Set from the "tab" query after construction, so the constructor sees it as null.
    /// </summary>
    public string? Tab { get; set; }
}
