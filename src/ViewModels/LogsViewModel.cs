/*
 * Loads a thermostat's stored readings, keeps the most recent ones chosen by a slider, and feeds
 * them to a list with gap markers, two line charts and two pie charts. LoadAsync parses everything
 * into AllLogs, newest first. ApplyFiltro then copies the first SelectedCount records into
 * FilteredLogs and FilteredLogItems, and rebuilds only the charts of the active tab. Tab commands
 * rebuild their own charts when selected, so charts are drawn from whatever FilteredLogs holds at
 * that moment. IsBusy is shared by loading, tab switching, the slider debounce and deletion.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Privelor.Helpers;
using Privelor.Models;
using Privelor.Services;
using Microcharts;
using SkiaSharp;

namespace Privelor.ViewModels;

public class LogsViewModel : BaseViewModel
{
    private readonly AppState _state;
    private readonly FirebaseService _firebase;

    // usado para debounce do slider
    private CancellationTokenSource _sliderCts;

    public LogsViewModel(FirebaseService firebaseService, AppState state)
    {
        _firebase = firebaseService;
        _state = state;

        // AllLogs keeps every parsed reading newest first, while the two filtered collections are
        // refilled by ApplyFiltro through ReplaceRange.
        AllLogs = new ObservableCollection<LogRecord>();
        FilteredLogs = new ObservableRangeCollection<LogRecord>();
        FilteredLogItems = new ObservableRangeCollection<LogListItem>();

        VoltarCommand = new Command(async () => await Shell.Current.GoToAsync("//inicio"));
        ExcluirTodosLogsCommand = new Command(async () => await ExcluirTodosLogsAsync());

        // Each tab command sets IsBusy, yields for 50 ms and switches the tab. The Timeline and
        // Sintetico tabs then rebuild their charts from the current FilteredLogs. The Logs tab
        // only switches, since ApplyFiltro already keeps its list current.
        SelectTimelineTabCommand = new AsyncRelayCommand(async () =>
        {
            IsBusy = true;
            await Task.Delay(50); // dar espaço para UI atualizar
            AbaSelecionada = LogsTab.Timeline;
            BuildTimelineChart();
            BuildTimelineUmidadeChart();
            IsBusy = false;
        });

        SelectLogsTabCommand = new AsyncRelayCommand(async () =>
        {
            IsBusy = true;
            await Task.Delay(50);
            AbaSelecionada = LogsTab.Logs;
            IsBusy = false;
        });

        SelectSinteticoTabCommand = new AsyncRelayCommand(async () =>
        {
            IsBusy = true;
            await Task.Delay(50);
            AbaSelecionada = LogsTab.Sintetico;
            BuildPieChartTemperatura();
            BuildPieChartUmidade();
            IsBusy = false;
        });

        LoadCommand = new AsyncRelayCommand(LoadAsync);
    }

    /// <summary>
    /// Deletion is refused in demo mode and needs the user's confirmation. It deletes by the
    /// DeviceId stored in preferences and then leaves the page. An exception from the delete or
    /// from navigation is shown as an alert, and finally clears IsBusy, also when the user cancels.
    /// </summary>
    private async Task ExcluirTodosLogsAsync()
    {
        try
        {
            if (_state.ModoDemonstracao)
            {
                await Application.Current.MainPage.DisplayAlert("Modo Demonstração", "Não é possível excluir logs no modo demonstração.", "OK");
                return;
            }

            var confirmar = await Application.Current.MainPage.DisplayAlert(
                "Excluir Logs",
                "Deseja realmente excluir TODOS os logs deste termostato?",
                "Sim", "Cancelar");

            if (!confirmar)
                return;

            IsBusy = true;

            var deviceId = Preferences.Default.Get("DeviceId", string.Empty);
            await _firebase.DeleteTodosLogsAsync(deviceId);

            // Voltar para a InicioPage após excluir
            await Shell.Current.GoToAsync("//inicio");
        }
        catch (Exception ex)
        {
            await Application.Current.MainPage.DisplayAlert("Erro", ex.Message, "OK");
        }
        finally
        {
            IsBusy = false;
        }
    }

    public ObservableCollection<LogRecord> AllLogs { get; }
    public ObservableRangeCollection<LogRecord> FilteredLogs { get; }
    public ObservableRangeCollection<LogListItem> FilteredLogItems { get; }

    // Gráfico de pizza
    public PieChart PieChartTemperatura { get; private set; }

    public PieChart PieChartUmidade { get; private set; }

    private int _maxCount;

    // Gráfico de evolução (timeline)
    public LineChart TimelineChart { get; private set; }

    public LineChart TimelineUmidadeChart { get; private set; }

    public float ChartWidth { get; private set; }

    public int MaxCount
    {
        get => _maxCount;
        private set => SetProperty(ref _maxCount, value);
    }

    /// <summary>
    /// Starts at 24, and LoadAsync clamps it to the number of loaded logs.
    /// </summary>
    private int _selectedCount = 24;

    /// <summary>
    /// Each real change cancels the previous change's pending delay and starts a new 300 ms wait,
    /// so only the last value set within that window calls ApplyFiltro. For example, moving from 10
    /// to 11 to 12 within 300 ms filters once, with 12. Setting the current value again makes
    /// SetProperty return false and schedules nothing.
    /// </summary>
    public int SelectedCount
    {
        get => _selectedCount;
        set
        {
            if (SetProperty(ref _selectedCount, value))
            {
                _sliderCts?.Cancel(); // cancela o anterior
                _sliderCts = new CancellationTokenSource();
                var token = _sliderCts.Token;

                Task.Run(async () =>
                {
                    try
                    {
                        IsBusy = true;
                        // A cancelled delay throws TaskCanceledException, which is swallowed so a
                        // superseded change ends silently. ApplyFiltro is sent to the main thread
                        // because it updates bound collections.
                        await Task.Delay(300, token); // espera antes de aplicar
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            ApplyFiltro();
                            IsBusy = false;
                        });
                    }
                    catch (TaskCanceledException)
                    {
                    }
                });
            }
        }
    }

    private LogsTab _abaSelecionada;

    public LogsTab AbaSelecionada
    {
        get => _abaSelecionada;
        private set
        {
            // The three Is*TabActive properties are computed from the tab and have no setters, so
            // their changes are raised here.
            if (SetProperty(ref _abaSelecionada, value))
            {
                OnPropertyChanged(nameof(IsTimelineTabActive));
                OnPropertyChanged(nameof(IsLogsTabActive));
                OnPropertyChanged(nameof(IsSinteticoTabActive));
            }
        }
    }

    public bool IsTimelineTabActive => AbaSelecionada == LogsTab.Timeline;

    public bool IsLogsTabActive => AbaSelecionada == LogsTab.Logs;

    public bool IsSinteticoTabActive => AbaSelecionada == LogsTab.Sintetico;

    public ICommand VoltarCommand { get; }
    public ICommand ExcluirTodosLogsCommand { get; }
    public ICommand SelectTimelineTabCommand { get; }
    public ICommand SelectLogsTabCommand { get; }
    public ICommand SelectSinteticoTabCommand { get; }

    public IAsyncRelayCommand LoadCommand { get; }

    public string PeriodoTexto
    {
        get
        {
            // FilteredLogs is sorted newest first, so the period starts at Last(), the oldest
            // reading, and ends at First(), the most recent.
            if (FilteredLogs.Count == 0) return "Período: —";
            var inicio = FilteredLogs.Last().Timestamp;
            var fim = FilteredLogs.First().Timestamp;
            return $"Período: {inicio:dd/MM/yyyy HH:mm} à {fim:dd/MM/yyyy HH:mm}";
        }
    }

    /// <summary>
    /// Returns at once while IsBusy is set, including during a tab switch or a slider debounce. In
    /// demo mode it takes the device in use from AppState, otherwise the saved DeviceId preference.
    /// With no device id it returns after clearing AllLogs, without calling ApplyFiltro.
    /// </summary>
    private async Task LoadAsync()
    {
        if (IsBusy) return;
        IsBusy = true;

        try
        {
            AllLogs.Clear();

            var deviceId = _state.ModoDemonstracao
                ? _state.DeviceIdEmUso
                : Preferences.Default.Get("DeviceId", string.Empty);

            if (string.IsNullOrWhiteSpace(deviceId))
                return;

            // Each key is a Unix time in seconds, and each value holds four pipe-separated
            // integers in tenths: temperature, humidity, temperature set point and humidity set
            // point. So "235|601|220|600" gives 23.5, 60.1, 22.0 and 60.0. A non-numeric part, or
            // fewer than four parts, throws out of LoadAsync, and finally still clears IsBusy.
            var logs = (await _firebase.GetLogsAsync(deviceId))
                .Select(kv =>
                {
                    var ts = DateTimeOffset.FromUnixTimeSeconds(long.Parse(kv.Key)).LocalDateTime;
                    var parts = kv.Value.Split('|');
                    var t = float.Parse(parts[0]) / 10f;
                    var h = float.Parse(parts[1]) / 10f;
                    var sp = float.Parse(parts[2]) / 10f;
                    var hsp = float.Parse(parts[3]) / 10f;

                    return new LogRecord { Timestamp = ts, Temperature = t, Humidity = h, TemperatureSetPoint = sp, HumiditySetPoint = hsp };
                })
                .OrderByDescending(r => r.Timestamp)
                .ToList();

            foreach (var log in logs)
                AllLogs.Add(log);

            // MaxCount bounds the slider. SelectedCount becomes 24, or fewer when fewer logs
            // exist: 10 logs give 10, and no logs give 0. If this changes SelectedCount, its
            // setter also schedules the debounced filter, while the direct ApplyFiltro call below
            // filters at once.
            MaxCount = AllLogs.Count;
            SelectedCount = Math.Min(24, MaxCount);

            ApplyFiltro();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyFiltro()
    {
        // AllLogs is sorted newest first, so taking the first SelectedCount records keeps the most
        // recent readings.
        var filtered = AllLogs.Take(SelectedCount).ToList();

        // sempre substitui, mesmo se tiver menos itens
        FilteredLogs.ReplaceRange(filtered);

        // Constrói a lista de itens com GAPS
        var items = new List<LogListItem>();
        LogRecord prev = null;
        // Walking from newest to oldest, a GapItem goes before a record whenever more than 181
        // minutes separate it from the newer record before it. For example, 12:00 followed by
        // 08:30 is 210 minutes, so a 3 h 30 gap item carrying 08:30 precedes that record. The
        // first record never gets a gap.
        foreach (var log in filtered)
        {
            if (prev != null)
            {
                var gap = prev.Timestamp - log.Timestamp;
                if (gap > TimeSpan.FromMinutes(181))
                {
                    items.Add(new GapItem(gap, log.Timestamp));
                }
            }

            items.Add(new LogRecordItem(log));
            prev = log;
        }

        // campo único garante zero buraco visual
        FilteredLogItems.ReplaceRange(items);

        // Atualiza o gráfico de timeline se estiver ativo
        if (AbaSelecionada == LogsTab.Timeline)
        {
            BuildTimelineChart();
            BuildTimelineUmidadeChart();
        }
        else if (AbaSelecionada == LogsTab.Sintetico)
        {
            // Atualiza os gráficos de pizza se estiverem ativos
            BuildPieChartTemperatura();
            BuildPieChartUmidade();
        }

        // PeriodoTexto is computed from FilteredLogs, so its change is raised by hand after every
        // filter.
        OnPropertyChanged(nameof(PeriodoTexto));
    }

    /// <summary>
    /// Plots temperatures in FilteredLogs order, newest first. ObterCorTimeline colours each point
    /// by its distance from that reading's own set point.
    /// </summary>
    private void BuildTimelineChart()
    {
        var entries = FilteredLogs.Select(r => new ChartEntry(r.Temperature)
        {
            Label = r.Timestamp.ToString("dd/MM HH:mm"),
            ValueLabel = r.Temperature.ToString("F1"),
            Color = ObterCorTimeline(r.Temperature, r.TemperatureSetPoint)
        }).ToList();

        TimelineChart = new LineChart
        {
            Entries = entries,
            LineMode = LineMode.Straight,
            PointMode = PointMode.Circle,
            PointSize = 40,
            LabelTextSize = 26,
            ValueLabelTextSize = 26,
            AnimationDuration = TimeSpan.FromMilliseconds(800)
        };

        // Gives each point 50 units of width, so 24 readings give 1200.
        ChartWidth = entries.Count * 50;

        OnPropertyChanged(nameof(TimelineChart));
        OnPropertyChanged(nameof(ChartWidth));
    }

    /// <summary>
    /// Uses the same ±5.1 band and colours as the humidity pie categories: with a set point of 60,
    /// a reading of 50 is cyan, 60 is green and 70 is red.
    /// </summary>
    private void BuildTimelineUmidadeChart()
    {
        var entries = FilteredLogs.Select(r =>
        {
            var delta = r.Humidity - r.HumiditySetPoint;
            SKColor cor;
            if (delta < -5.1f)
                cor = SKColors.Cyan; // fora para baixo
            else if (delta <= 5.1f)
                cor = SKColors.Green; // dentro do setpoint
            else
                cor = SKColors.Red; // fora para cima

            return new ChartEntry(r.Humidity)
            {
                Label = r.Timestamp.ToString("dd/MM HH:mm"),
                ValueLabel = r.Humidity.ToString("F1"),
                Color = cor
            };
        }).ToList();

        TimelineUmidadeChart = new LineChart
        {
            Entries = entries,
            LineMode = LineMode.Straight,
            PointMode = PointMode.Circle,
            PointSize = 40,
            LabelTextSize = 26,
            ValueLabelTextSize = 26,
            AnimationDuration = TimeSpan.FromMilliseconds(800)
        };

        OnPropertyChanged(nameof(TimelineUmidadeChart));
    }

    /// <summary>
    /// Each value is a category's share of all counted readings, in percent. The total equals the
    /// number of filtered logs, so 18 Normal readings out of 24 give 75.0%. Empty categories are
    /// dropped, so with no logs there are no entries and nothing is divided.
    /// </summary>
    private void BuildPieChartTemperatura()
    {
        // Calcula os percentuais das categorias de temperatura
        var percentuais = CalcularPercentualTemperatura(FilteredLogs);

        // Soma o total para calcular percentual
        var total = percentuais.Values.Sum();

        // Cria as entradas do gráfico
        var entries = percentuais
            .Where(kv => kv.Value > 0) // ignora categorias zeradas
            .Select(kv => new ChartEntry(kv.Value / (float)total * 100f) // valor em %
            {
                Label = kv.Key,
                ValueLabel = $"{(kv.Value / (float)total * 100f):F1}%", // rótulo em %
                Color = ObterCorParaCategoriaTemperatura(kv.Key)
            })
            .ToList();

        PieChartTemperatura = new PieChart
        {
            Entries = entries,
            LabelTextSize = 26,
            AnimationDuration = TimeSpan.FromMilliseconds(800)
        };

        OnPropertyChanged(nameof(PieChartTemperatura));
    }

    /// <summary>
    /// Builds percentages the same way as the temperature pie, over the three humidity categories.
    /// </summary>
    private void BuildPieChartUmidade()
    {
        // Calcula os percentuais das categorias de umidade
        var percentuais = CalcularPercentualUmidade(FilteredLogs);

        // Soma o total para calcular percentual
        var total = percentuais.Values.Sum();

        // Cria as entradas do gráfico
        var entries = percentuais
            .Where(kv => kv.Value > 0) // ignora categorias zeradas
            .Select(kv => new ChartEntry(kv.Value / (float)total * 100f) // valor em %
            {
                Label = kv.Key,
                ValueLabel = $"{(kv.Value / (float)total * 100f):F1}%", // rótulo em %
                Color = ObterCorParaCategoriaUmidade(kv.Key) // cor para umidade
            })
            .ToList();

        PieChartUmidade = new PieChart
        {
            Entries = entries,
            LabelTextSize = 26,
            AnimationDuration = TimeSpan.FromMilliseconds(800)
        };

        OnPropertyChanged(nameof(PieChartUmidade));
    }

    /// <summary>
    /// Returns counts, not percentages, across seven bands around each reading's own set point.
    /// Lower bounds are strict and upper bounds inclusive. With a set point of 22.0: 20.8 is Muito
    /// Baixa, 21.0 Baixa, 21.3 Abaixo do Normal, 21.5 to 22.5 Normal, 22.7 Acima do Normal, 23.1
    /// Alta and 23.2 Muito Alta. The key strings must match those in
    /// ObterCorParaCategoriaTemperatura.
    /// </summary>
    private Dictionary<string, int> CalcularPercentualTemperatura(IEnumerable<LogRecord> logs)
    {
        var resultado = new Dictionary<string, int>
        {
            { "Muito Baixa", 0 },
            { "Baixa", 0 },
            { "Abaixo do Normal", 0 },
            { "Normal", 0 },
            { "Acima do Normal", 0 },
            { "Alta", 0 },
            { "Muito Alta", 0 }
        };

        foreach (var log in logs)
        {
            // Em decimal: as leituras são décimos e, em float, 37.6f + 0.8f fica abaixo de 38.4f.
            var t = (decimal)log.Temperature;
            var sp = (decimal)log.TemperatureSetPoint;

            if (t < (sp - 1.1m))
                resultado["Muito Baixa"]++;
            else if (t < (sp - 0.8m))
                resultado["Baixa"]++;
            else if (t < (sp - 0.5m))
                resultado["Abaixo do Normal"]++;
            else if (t <= (sp + 0.5m))
                resultado["Normal"]++;
            else if (t <= (sp + 0.8m))
                resultado["Acima do Normal"]++;
            else if (t <= (sp + 1.1m))
                resultado["Alta"]++;
            else
                resultado["Muito Alta"]++;
        }

        return resultado;
    }

    /// <summary>
    /// Uses three bands at ±5.1 around the humidity set point, inclusive on both sides of Normal.
    /// With a set point of 60: 54.8 is Baixa, 54.9 to 65.1 Normal, and 65.2 Alta.
    /// </summary>
    private Dictionary<string, int> CalcularPercentualUmidade(IEnumerable<LogRecord> logs)
    {
        var resultado = new Dictionary<string, int>
        {
            { "Baixa", 0 },
            { "Normal", 0 },
            { "Alta", 0 }
        };

        foreach (var log in logs)
        {
            var u = (decimal)log.Humidity;
            var sp = (decimal)log.HumiditySetPoint;

            if (u < (sp - 5.1m))
                resultado["Baixa"]++;
            else if (u <= (sp + 5.1m))
                resultado["Normal"]++;
            else
                resultado["Alta"]++;
        }

        return resultado;
    }

    /// <summary>
    /// Keys must match the category strings exactly; any other string falls back to gray.
    /// </summary>
    private SKColor ObterCorParaCategoriaTemperatura(string categoria)
    {
        return categoria switch
        {
            "Muito Baixa" => SKColors.Blue,
            "Baixa" => SKColors.Cyan,
            "Abaixo do Normal" => SKColors.LightBlue,
            "Normal" => SKColors.Green,
            "Acima do Normal" => SKColors.Yellow,
            "Alta" => SKColors.Orange,
            "Muito Alta" => SKColors.Red,
            _ => SKColors.Gray
        };
    }

    private SKColor ObterCorParaCategoriaUmidade(string categoria)
    {
        return categoria switch
        {
            "Baixa" => SKColors.Cyan,
            "Normal" => SKColors.Green,
            "Alta" => SKColors.Red,
            _ => SKColors.Gray
        };
    }

    /// <summary>
    /// Uses eight colours, one more than the pie categories, by splitting the normal range at ±0.2.
    /// With a set point of 22.0, a reading of 21.9 gets the darker green and 21.7 the lighter one.
    /// </summary>
    private SKColor ObterCorTimeline(float temperatura, float setpoint)
    {
        if (temperatura < setpoint - 1.1f) return SKColor.Parse("#0000FF"); // 1.2+ azul
        if (temperatura < setpoint - 0.8f) return SKColor.Parse("#0000AA"); // 0.9-1.1 dark blue
        if (temperatura < setpoint - 0.5f) return SKColor.Parse("#00FFFF"); // 0.6-0.8 claro celeste 
        if (temperatura < setpoint - 0.2f) return SKColor.Parse("#00FF00"); // 0.3-0.5 claro verde
        if (temperatura <= setpoint + 0.2f) return SKColor.Parse("#00AA00"); // normal verde
        if (temperatura <= setpoint + 0.5f) return SKColor.Parse("#AAAA00"); // 0.3-0.5 claro mostarda
        if (temperatura <= setpoint + 0.8f) return SKColor.Parse("#FFAA00"); // 0.6-0.8 claro laranja
        return SKColor.Parse("#FF0000"); // >=0.9 vermelho
    }
}
