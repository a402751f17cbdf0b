/*
 * Edits one incubation record: it loads the record named by the Id navigation parameter, keeps the
 * date strings and date pickers in step, derives counts as the user types, and saves or deletes
 * through FirebaseService. Count setters feed UpdateFerteis and UpdateNasceram, which recompute
 * Ferteis, Totalnasceram and two highlight colours. DataInicialDate and DiasIncubacao trigger
 * recalculation of the three later dates unless _isLoading is set. The two charts are snapshots,
 * rebuilt only in the constructor and when the chart tab opens. Saves and deletes send a
 * ValueChangedMessage<bool> through the default messenger.
 */
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Privelor.Models;
using Privelor.Services;
using Microcharts;
using Microsoft.Maui.Controls;
using SkiaSharp;
using System.Windows.Input;

namespace Privelor.ViewModels;

/// <summary>
/// Receives navigation parameters and populates form fields. If an
/// Id is present the record will be loaded from Firebase and the delete
/// command will be enabled.
/// </summary>
public class CadastrarChocasViewModel : BaseViewModel, IQueryAttributable
{
    private readonly FirebaseService _firebaseService;
    private string? _chocaId;
    /// <summary>
    /// Set only during LoadChocaAsync, so that assigning DataInicialDate and DiasIncubacao from a
    /// stored record does not overwrite its stored later dates with recalculated ones.
    /// </summary>
    private bool _isLoading;
    private readonly AppState _state;

    private string _especie;
    private string _dataInicial;
    private string _nascimento;
    private string _desligarGrade;
    private string _ovoscopia;
    private DateTime _dataInicialDate;
    private DateTime _nascimentoDate;
    private DateTime _desligarGradeDate;
    private DateTime _ovoscopiaDate;
    private string _diasIncubacao;
    private string _totalOvos;
    private string _ovoscopiaNaoGalados;
    private string _ovoscopiaEmbriaoMorto;
    private string _nasceram;
    private string _morreram;
    private string _ajuda;
    private string _ferteis;
    private string _totalnasceram;

    public PieChart PieChart { get; private set; }
    public BarChart BarChart { get; private set; }

    public ICommand CancelCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand SelectInicialTabCommand { get; }
    public ICommand SelectOvoscopiaTabCommand { get; }
    public ICommand SelectResultadoTabCommand { get; }
    public ICommand SelectGraficoTabCommand { get; }

    /// <summary>
    /// These colours change only through UpdateNasceram and UpdateFerteis, which switch them to
    /// yellow on a mismatch.
    /// </summary>
    private Color _nasceramBackground = Colors.White;
    private Color _ferteisBackground = Colors.LightGray;

    public CadastrarChocasViewModel(FirebaseService firebaseService, AppState state)
    {
        _firebaseService = firebaseService;
        _state = state;

        CancelCommand = new Command(async () => await Shell.Current.GoToAsync(".."));
        SaveCommand = CreateCommand(SaveAsync);
        // Delete is enabled only once a record id is known, whether from navigation or from the
        // first save. Its state is re-checked whenever IsBusy changes.
        DeleteCommand = CreateCommand(DeleteAsync, () => !string.IsNullOrWhiteSpace(_chocaId));

        SelectInicialTabCommand = new Command(() => SelectedTab = ChocaTab.Inicial);
        SelectOvoscopiaTabCommand = new Command(() => SelectedTab = ChocaTab.Ovoscopia);
        SelectResultadoTabCommand = new Command(() => SelectedTab = ChocaTab.Resultado);
        // Charts do not follow field edits, so they are rebuilt from the current counts each time
        // this tab is opened.
        SelectGraficoTabCommand = new Command(() =>
        {
            SelectedTab = ChocaTab.Grafico;
            BuildPieChart();
            BuildBarChart();
        });

        // DiasIncubacao is still null here, so the recalculation does nothing. Each setter writes
        // today's date, as dd/MM/yyyy text, into its matching string field.
        DataInicialDate = DateTime.Today;
        NascimentoDate = DateTime.Today;
        DesligarGradeDate = DateTime.Today;
        OvoscopiaDate = DateTime.Today;

        // Builds zero-valued charts so both chart properties are set before the chart tab is first
        // opened.
        BuildPieChart();
        BuildBarChart();
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Only a non-blank string Id loads a record; anything else leaves the form as a new
        // record. The load is not awaited; it handles its own failures.
        if (query.TryGetValue("Id", out var value) && value is string id)
        {
            if (!string.IsNullOrWhiteSpace(id))
            {
                _chocaId = id;
                _ = LoadChocaAsync(id);
            }
        }
    }

    private async Task LoadChocaAsync(string id)
    {
        // Skips the load while a command is running. Otherwise it holds IsBusy, which keeps
        // SaveCommand disabled while the fields are filled.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            _isLoading = true;
            // GetChocasAsync answers an empty list when the fetch fails, so a failed fetch and an
            // unknown id look alike.
            var chocas = await _firebaseService.GetChocasAsync();
            if (chocas.TryGetValue(id, out var choca))
            {
                // Text fields are assigned before the pickers. Each count setter also reruns
                // UpdateNasceram and UpdateFerteis.
                Especie = choca.Especie;
                DataInicial = choca.DataInicial;
                DiasIncubacao = choca.DiasIncubacao;
                Nascimento = choca.Nascimento;
                DesligarGrade = choca.DesligarGrade;
                TotalOvos = choca.TotalOvos;
                Ovoscopia = choca.Ovoscopia;
                OvoscopiaNaoGalados = choca.OvoscopiaNaoGalados;
                OvoscopiaEmbriaoMorto = choca.OvoscopiaEmbriaoMorto;
                Nasceram = choca.Nasceram;
                Morreram = choca.Morreram;
                Ajuda = choca.Ajuda;
                // populate date fields for the UI
                if (DateTime.TryParseExact(choca.DataInicial, "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out var dataInicialParsed))
                    DataInicialDate = dataInicialParsed;
                if (int.TryParse(choca.DiasIncubacao, out var dias))
                    DiasIncubacao = choca.DiasIncubacao;
                // A date that does not parse as dd/MM/yyyy leaves its picker at today, while the
                // text field keeps the stored value.
                if (DateTime.TryParseExact(choca.Nascimento, "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out var nascimentoParsed))
                    NascimentoDate = nascimentoParsed;
                if (DateTime.TryParseExact(choca.DesligarGrade, "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out var desligarParsed))
                    DesligarGradeDate = desligarParsed;
                if (DateTime.TryParseExact(choca.Ovoscopia, "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out var ovoscopiaParsed))
                    OvoscopiaDate = ovoscopiaParsed;

                // Ferteis is never read from the stored record; it is always recomputed from
                // Nasceram, Morreram and OvoscopiaEmbriaoMorto.
                UpdateFerteis();
            }
            else
                throw new KeyNotFoundException("Não foi possível carregar esta choca.");
        }
        catch (Exception ex)
        {
            // The form would stay blank with _chocaId set, and Salvar would overwrite the stored
            // record with empty fields: the form is closed instead.
            await Application.Current.MainPage.DisplayAlert("Erro ao carregar", ex.Message, "OK");
            await Shell.Current.GoToAsync("..");
        }
        finally
        {
            // After this, edits to DataInicialDate or DiasIncubacao recalculate the later dates
            // again.
            _isLoading = false;
            IsBusy = false;
        }
    }

    private async Task SaveAsync()
    {
        // In demonstration mode nothing is written; the alert is the only effect.
        if (_state.ModoDemonstracao)
        {
            await Application.Current.MainPage.DisplayAlert("Modo Demonstração", "No modo demonstração não é possível salvar alterações.", "OK");
            return;
        }
        IsBusy = true;
        try
        {
            // Id is null for a new record. Ferteis is sent as the derived value shown on screen.
            var choca = new Choca
            {
                Id = _chocaId,
                Especie = Especie,
                DataInicial = DataInicial,
                DiasIncubacao = DiasIncubacao,
                Nascimento = Nascimento,
                DesligarGrade = DesligarGrade,
                TotalOvos = TotalOvos,
                Ovoscopia = Ovoscopia,
                OvoscopiaNaoGalados = OvoscopiaNaoGalados,
                OvoscopiaEmbriaoMorto = OvoscopiaEmbriaoMorto,
                Nasceram = Nasceram,
                Morreram = Morreram,
                Ajuda = Ajuda,
                Ferteis = Ferteis
            };

            // The returned id is kept, so later saves target the same record. DeleteCommand
            // becomes enabled once IsBusy drops and its CanExecute is re-checked.
            _chocaId = await _firebaseService.SaveChocaAsync(choca);
            // Sent only after a successful save; a failed save goes to the alert and sends
            // nothing.
            WeakReferenceMessenger.Default.Send(new ValueChangedMessage<bool>(true));
        }
        catch (Exception ex)
        {
            await Application.Current.MainPage.DisplayAlert("Erro ao salvar", ex.Message, "OK");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DeleteAsync()
    {
        if (_state.ModoDemonstracao)
        {
            await Application.Current.MainPage.DisplayAlert("Modo Demonstração", "No modo demonstração não é possível excluir registros.", "OK");
            return;
        }
        // Declining the confirmation returns with nothing deleted.
        if (!await Application.Current.MainPage.DisplayAlert("Confirmar exclusão", "Deseja realmente excluir esta choca?", "Sim", "Não"))
            return;

        // _chocaId is non-null here because DeleteCommand's CanExecute requires it. If the delete
        // throws, navigation and the message are skipped and the command wrapper drops the
        // exception.
        await _firebaseService.DeleteChocaAsync(_chocaId!);
        await Shell.Current.GoToAsync("..");
        WeakReferenceMessenger.Default.Send(new ValueChangedMessage<bool>(true));
    }

    private void BuildPieChart()
    {
        // Counts that are blank or not whole numbers count as zero.
        var hatched = int.TryParse(Nasceram, out var h) ? h : 0;
        var died = int.TryParse(Morreram, out var m) ? m : 0;
        var deadEmbryos = int.TryParse(OvoscopiaEmbriaoMorto, out var d) ? d : 0;

        // Deaths combine chicks that died and dead embryos. Example: Nasceram 8, Morreram 1 and
        // OvoscopiaEmbriaoMorto 1 give a total of 10, with labels "8 - 80%" and "2 - 20%". With a
        // total of 0, both slices show 0%.
        float dead = died + deadEmbryos;
        float valHatched = hatched;
        float total = valHatched + dead;

        var entries = new List<ChartEntry>
        {
            new ChartEntry(valHatched)
            {
                Label = "Eclosão",
                ValueLabel = $"{valHatched} - {(total > 0 ? Math.Round(valHatched / total * 100) : 0)}%",
                Color = SKColor.Parse("#4CAF50")
            },
            new ChartEntry(dead)
            {
                Label = "Mortos",
                ValueLabel = $"{dead} - {(total > 0 ? Math.Round(dead / total * 100) : 0)}%",
                Color = SKColor.Parse("#F44336")
            }
        };

        // A new chart object is assigned and announced, because the view only sees a replaced
        // instance.
        PieChart = new PieChart
        {
            Entries = entries,
            AnimationDuration = TimeSpan.FromSeconds(1),
            LabelTextSize = 30
        };
        OnPropertyChanged(nameof(PieChart));
    }

    /// <summary>
    /// Plots seven counts side by side, each unparsable field as zero. Ajuda is used by neither
    /// UpdateFerteis nor UpdateNasceram and shows up only here and in the saved record.
    /// </summary>
    private void BuildBarChart()
    {
        var total = int.TryParse(TotalOvos, out var t) ? t : 0;
        var fertile = int.TryParse(Ferteis, out var f) ? f : 0;
        var hatched = int.TryParse(Nasceram, out var n) ? n : 0;
        var help = int.TryParse(Ajuda, out var h) ? h : 0;
        var embryoDead = int.TryParse(OvoscopiaEmbriaoMorto, out var em) ? em : 0;
        var death = int.TryParse(Morreram, out var m) ? m : 0;
        var noGala = int.TryParse(OvoscopiaNaoGalados, out var ng) ? ng : 0;

        var entries = new List<ChartEntry>
        {
            new ChartEntry(total)      { Label = "Total",      ValueLabel = total.ToString(),  Color = SKColor.Parse("#F44336") },
            new ChartEntry(fertile)    { Label = "Férteis",    ValueLabel = fertile.ToString(),Color = SKColor.Parse("#0D47A1") },
            new ChartEntry(hatched)    { Label = "Nasceram",   ValueLabel = hatched.ToString(),Color = SKColor.Parse("#4CAF50") },
            new ChartEntry(help)       { Label = "Ajuda",      ValueLabel = help.ToString(),   Color = SKColor.Parse("#C5E1A5") },
            new ChartEntry(embryoDead) { Label = "Ebr.Morto",  ValueLabel = embryoDead.ToString(), Color = SKColor.Parse("#000000") },
            new ChartEntry(death)      { Label = "Morte Final",ValueLabel = death.ToString(),  Color = SKColor.Parse("#000000") },
            new ChartEntry(noGala)     { Label = "Sem Gala",   ValueLabel = noGala.ToString(), Color = SKColor.Parse("#FFEB3B") },
        };

        BarChart = new BarChart
        {
            Entries = entries,
            AnimationDuration = TimeSpan.FromSeconds(1),
            LabelTextSize = 30,
        };
        OnPropertyChanged(nameof(BarChart));
    }

    public string Especie
    {
        get => _especie;
        set => SetProperty(ref _especie, value);
    }

    public string DataInicial
    {
        get => _dataInicial;
        set => SetProperty(ref _dataInicial, value);
    }

    public string Nascimento
    {
        get => _nascimento;
        set => SetProperty(ref _nascimento, value);
    }

    public string DesligarGrade
    {
        get => _desligarGrade;
        set => SetProperty(ref _desligarGrade, value);
    }

    public string Ovoscopia
    {
        get => _ovoscopia;
        set => SetProperty(ref _ovoscopia, value);
    }

    // Date helpers used by the datepickers
    public DateTime DataInicialDate
    {
        get => _dataInicialDate;
        set
        {
            // Keeps DataInicial as the dd/MM/yyyy text of the picker's date, which is the value
            // that gets saved.
            if (SetProperty(ref _dataInicialDate, value))
                DataInicial = value.ToString("dd/MM/yyyy");
            // Runs even when the date did not change, but never during a load.
            if (!_isLoading) RecalcularNascimentoDesligarOvoscopia();
        }
    }

    public DateTime NascimentoDate
    {
        get => _nascimentoDate;
        set
        {
            if (SetProperty(ref _nascimentoDate, value))
                Nascimento = value.ToString("dd/MM/yyyy");
        }
    }

    public DateTime DesligarGradeDate
    {
        get => _desligarGradeDate;
        set
        {
            if (SetProperty(ref _desligarGradeDate, value))
                DesligarGrade = value.ToString("dd/MM/yyyy");
        }
    }

    public DateTime OvoscopiaDate
    {
        get => _ovoscopiaDate;
        set
        {
            if (SetProperty(ref _ovoscopiaDate, value))
                Ovoscopia = value.ToString("dd/MM/yyyy");
        }
    }

    public string DiasIncubacao
    {
        get => _diasIncubacao;
        set
        {
            if (SetProperty(ref _diasIncubacao, value))
            {
                // Only a changed day count recalculates, and never during a load.
                if (!_isLoading) RecalcularNascimentoDesligarOvoscopia();
            }
        }
    }

    // Recalculate Nascimento/DesligarGrade/Ovoscopia from DataInicial + DiasIncubacao
    private void RecalcularNascimentoDesligarOvoscopia()
    {
        // Needs a whole-number day count and a start date that has been set. Example: start day D
        // with 21 days gives Nascimento D+21 and DesligarGrade D+18. Ovoscopia is always D+7,
        // whatever the day count.
        if (int.TryParse(DiasIncubacao, out var dias) && DataInicialDate != default)
        {
            NascimentoDate = DataInicialDate.AddDays(dias);
            DesligarGradeDate = DataInicialDate.AddDays(dias - 3);
            OvoscopiaDate = DataInicialDate.AddDays(7);
        }
    }

    public string TotalOvos
    {
        get => _totalOvos;
        set
        {
            // UpdateFerteis runs only on a change, but UpdateNasceram runs on every assignment and
            // calls UpdateFerteis itself, so both derived values stay current. Every count setter
            // below follows this pattern.
            if (SetProperty(ref _totalOvos, value))
                UpdateFerteis();
            UpdateNasceram();
        }
    }

    public string OvoscopiaNaoGalados
    {
        get => _ovoscopiaNaoGalados;
        set
        {
            if (SetProperty(ref _ovoscopiaNaoGalados, value))
                UpdateFerteis();
            UpdateNasceram();
        }
    }

    public string OvoscopiaEmbriaoMorto
    {
        get => _ovoscopiaEmbriaoMorto;
        set
        {
            if (SetProperty(ref _ovoscopiaEmbriaoMorto, value))
                UpdateFerteis();
            UpdateNasceram();
        }
    }

    /// <summary>Ovos que eclodiram com sucesso.</summary>
    public string Nasceram
    {
        get => _nasceram;
        set
        {
            if (SetProperty(ref _nasceram, value))
                UpdateFerteis();
            UpdateNasceram();
        }
    }

    /// <summary>Filhotes vivos que morreram após a eclosão.</summary>
    public string Morreram
    {
        get => _morreram;
        set
        {
            if (SetProperty(ref _morreram, value))
                UpdateFerteis();
            UpdateNasceram();
        }

    }

    public string Ajuda
    {
        get => _ajuda;
        set
        {
            if (SetProperty(ref _ajuda, value))
                UpdateFerteis();
            UpdateNasceram();
        }
    }

    /// <summary>
    /// Only UpdateFerteis assigns this; the view can only read it.
    /// </summary>
    public string Ferteis
    {
        get => _ferteis;
        private set
        {
            SetProperty(ref _ferteis, value);
        }
    }

    public Color NasceramBackground
    {
        get => _nasceramBackground;
        private set
        {
            SetProperty(ref _nasceramBackground, value);
        }
    }

    public Color FerteisBackground
    {
        get => _ferteisBackground;
        private set
        {
            SetProperty(ref _ferteisBackground, value);
        }
    }

    private void UpdateFerteis()
    {
        // Fertile eggs are counted as hatched plus died plus dead embryos. Example: TotalOvos 20
        // with 15, 2 and 4 gives 21, which exceeds 20 and turns the field yellow. A sum of 20 or
        // less keeps it light gray.
        var sum = (int.TryParse(Nasceram, out var n) ? n : 0) + (int.TryParse(Morreram, out var m) ? m : 0) + (int.TryParse(OvoscopiaEmbriaoMorto, out var o) ? o : 0);
        Ferteis = sum.ToString();
        var total = int.TryParse(TotalOvos, out var tot) ? tot : 0;
        if (sum > total)
            FerteisBackground = Colors.Yellow;
        else
            FerteisBackground = Colors.LightGray;
    }

    public string Totalnasceram
    {
        get => _totalnasceram;
        private set
        {
            SetProperty(ref _totalnasceram, value);
        }
    }
    private void UpdateNasceram()
    {
        // Expected hatch is TotalOvos minus non-fertile eggs, dead embryos and Morreram. Example:
        // 20 − 3 − 2 − 1 = 14. A Nasceram of 14 keeps the field white; any other value, including
        // blank read as 0, turns it yellow.
        var total = (int.TryParse(TotalOvos, out var t) ? t : 0)
                     - (int.TryParse(OvoscopiaNaoGalados, out var o) ? o : 0)
                     - (int.TryParse(OvoscopiaEmbriaoMorto, out var e) ? e : 0)
                     - (int.TryParse(Morreram, out var m) ? m : 0);
        Totalnasceram = "Previsto para nascer " + total;
        var n = int.TryParse(Nasceram, out var nasc) ? nasc : 0;
        if (n != total)
            NasceramBackground = Colors.Yellow;
        else
            NasceramBackground = Colors.White;
        // Ends by refreshing Ferteis too, so any call here leaves both derived values current.
        UpdateFerteis();
    }


    // ===== Tab navigation =====
    private ChocaTab _selectedTab = ChocaTab.Inicial;

    public ChocaTab SelectedTab
    {
        get => _selectedTab;
        set
        {
            // The four Is*TabActive flags are computed from _selectedTab, so a change announces
            // all four and the view shows exactly one tab.
            if (SetProperty(ref _selectedTab, value))
            {
                OnPropertyChanged(nameof(IsInicialTabActive));
                OnPropertyChanged(nameof(IsOvoscopiaTabActive));
                OnPropertyChanged(nameof(IsResultadoTabActive));
                OnPropertyChanged(nameof(IsGraficoTabActive));
            }
        }
    }

    public bool IsInicialTabActive => _selectedTab == ChocaTab.Inicial;
    public bool IsOvoscopiaTabActive => _selectedTab == ChocaTab.Ovoscopia;
    public bool IsResultadoTabActive => _selectedTab == ChocaTab.Resultado;
    public bool IsGraficoTabActive => _selectedTab == ChocaTab.Grafico;
}
