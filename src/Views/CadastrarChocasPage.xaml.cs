/*
 * Builds the egg-incubation record page entirely in code and binds every control by property-name
 * strings to the view model given to the constructor. Each of the four tab headers binds to one
 * boolean and one select command. The same booleans show or hide the four content sections, so the
 * view model decides which section is visible. The button styles and the converter are looked up
 * in page resources first and then in application resources. Those keys must therefore exist
 * before the page is constructed.
 */
using Privelor.ViewModels;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using Microcharts.Maui;
using Microsoft.Maui;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Privelor.Views;

public partial class CadastrarChocasPage : ContentPage
{
    public CadastrarChocasPage(CadastrarChocasViewModel vm)
    {
        // Bindings created during the build only resolve once BindingContext is assigned on the
        // next line.
        InitializeComponent();
        BindingContext = vm;
    }

 /// <summary>
 /// Returning true suppresses the default back handling. The navigation to the parent route is
 /// started but not awaited.
 /// </summary>
 protected override bool OnBackButtonPressed()
    {
        // Volta para a página anterior na aplicação
        Shell.Current.GoToAsync("..");

        // Indica que o evento foi tratado pela página
        return true;
    }

    /// <summary>
    /// Bottom spacing shared by most field rows. The Férteis row passes its own margin instead.
    /// </summary>
    private static readonly Thickness FieldRowMargin = new Thickness(0, 0, 0, 10);

    /// <summary>
    /// Children are layered in the order they are added. The busy overlay and spinner come last and
    /// span both rows, so they cover the tabs and the form while IsBusy is true.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Cadastrar Choca";
        BackgroundColor = Colors.WhiteSmoke;

        var backItem = new ToolbarItem
        {
            IconImageSource = ImageSource.FromFile("voltar.png"),
            Text = "Voltar"
        };
        backItem.SetBinding(MenuItem.CommandProperty, new Binding("CancelCommand"));
        ToolbarItems.Add(backItem);

        var rootGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            }
        };

        var tabsGrid = new Grid
        {
            ColumnSpacing = 2,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            }
        };
        Grid.SetRow(tabsGrid, 0);
        tabsGrid.Children.Add(CreateTab(0, "IsInicialTabActive", "SelectInicialTabCommand", "ovo_inicial.png", "Inicial"));
        tabsGrid.Children.Add(CreateTab(1, "IsOvoscopiaTabActive", "SelectOvoscopiaTabCommand", "ovo_ovoscopia.png", "Ovoscopia"));
        tabsGrid.Children.Add(CreateTab(2, "IsResultadoTabActive", "SelectResultadoTabCommand", "ovo_resultado.png", "Final"));
        tabsGrid.Children.Add(CreateTab(3, "IsGraficoTabActive", "SelectGraficoTabCommand", "bar.png", "Gráfico"));
        rootGrid.Children.Add(tabsGrid);

        var scrollView = new ScrollView { Padding = new Thickness(20) };
        Grid.SetRow(scrollView, 1);

        var content = new VerticalStackLayout { Spacing = 15 };

        var inicialSection = CreateSection("IsInicialTabActive");
        inicialSection.Children.Add(CreateFieldRow("Espécie", CreateEntry("Especie", false), FieldRowMargin, Colors.White));
        inicialSection.Children.Add(CreateFieldRow("Data Inicial", CreateDatePicker("DataInicialDate"), FieldRowMargin, Colors.White));
        inicialSection.Children.Add(CreateFieldRow("Dias de Incubação", CreateEntry("DiasIncubacao", true), FieldRowMargin, Colors.White));
        inicialSection.Children.Add(CreateFieldRow("Nascimento", CreateDatePicker("NascimentoDate"), FieldRowMargin, Colors.White));
        inicialSection.Children.Add(CreateFieldRow("Desligar Grade", CreateDatePicker("DesligarGradeDate"), FieldRowMargin, Colors.White));
        inicialSection.Children.Add(CreateFieldRow("Total de Ovos", CreateEntry("TotalOvos", true), FieldRowMargin, Colors.White));
        content.Children.Add(inicialSection);

        var ovoscopiaSection = CreateSection("IsOvoscopiaTabActive");
        ovoscopiaSection.Children.Add(CreateFieldRow("Ovoscopia", CreateDatePicker("OvoscopiaDate"), FieldRowMargin, Colors.White));
        ovoscopiaSection.Children.Add(CreateFieldRow("Não Galados", CreateEntry("OvoscopiaNaoGalados", true), FieldRowMargin, Colors.White));
        ovoscopiaSection.Children.Add(CreateFieldRow("Embriões Mortos", CreateEntry("OvoscopiaEmbriaoMorto", true), FieldRowMargin, Colors.White));
        content.Children.Add(ovoscopiaSection);

        var resultadoSection = CreateSection("IsResultadoTabActive");
        resultadoSection.Children.Add(CreateFieldRow("Morreram no final", CreateEntry("Morreram", true), FieldRowMargin, Colors.White));
        resultadoSection.Children.Add(CreateFieldRow("Ajudei a nascer", CreateEntry("Ajuda", true), FieldRowMargin, Colors.White));

        var nasceramEntry = new Entry { Keyboard = Keyboard.Numeric, TextColor = Colors.Black };
        nasceramEntry.SetBinding(Entry.TextProperty, new Binding("Nasceram"));
        nasceramEntry.SetBinding(VisualElement.BackgroundColorProperty, new Binding("NasceramBackground"));
        resultadoSection.Children.Add(CreateFieldRow("Todos que Nasceram", nasceramEntry, FieldRowMargin, Colors.White));

        var totalNasceramLabel = new Label
        {
            TextColor = Colors.Red,
            FontAttributes = FontAttributes.Bold,
            FontSize = 9,
            Margin = new Thickness(195, -10, 0, 0),
            VerticalOptions = LayoutOptions.Center
        };
        totalNasceramLabel.SetBinding(Label.TextProperty, new Binding("Totalnasceram"));
        resultadoSection.Children.Add(totalNasceramLabel);

        var ferteisEntry = new Entry { IsReadOnly = true, TextColor = Colors.Black };
        ferteisEntry.SetBinding(Entry.TextProperty, new Binding("Ferteis"));
        ferteisEntry.SetBinding(VisualElement.BackgroundColorProperty, new Binding("FerteisBackground"));
        resultadoSection.Children.Add(CreateFieldRow("Férteis", ferteisEntry, new Thickness(0, 5, 0, 20), Colors.LightGray));

        resultadoSection.Children.Add(new Label
        {
            Text = "(Nasceram + morreram no final + embriões mortos na ovoscopia)",
            TextColor = Colors.Black,
            FontSize = 9,
            Margin = new Thickness(70, -20, 0, 0),
            VerticalOptions = LayoutOptions.Center
        });
        content.Children.Add(resultadoSection);

        var graficoSection = CreateSection("IsGraficoTabActive");
        graficoSection.Children.Add(CreateChartTitle("Taxa de Eclosão"));

        var pieChartView = new ChartView { HeightRequest = 220 };
        pieChartView.SetBinding(ChartView.ChartProperty, new Binding("PieChart"));
        graficoSection.Children.Add(pieChartView);

        var pieLegend = new HorizontalStackLayout
        {
            Spacing = 20,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 12, 0, 20)
        };
        pieLegend.Children.Add(CreateLegendItem(Color.FromArgb("#4CAF50"), "Eclosão", true));
        pieLegend.Children.Add(CreateLegendItem(Color.FromArgb("#F44336"), "Mortos", true));
        graficoSection.Children.Add(pieLegend);

        graficoSection.Children.Add(CreateChartTitle("Analítico"));

        var barChartView = new ChartView { HeightRequest = 350 };
        barChartView.SetBinding(ChartView.ChartProperty, new Binding("BarChart"));
        graficoSection.Children.Add(barChartView);

        var barLegend = new HorizontalStackLayout
        {
            Spacing = 12,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 12, 0, 0)
        };
        barLegend.Children.Add(CreateLegendItem(Colors.Red, "Total", true));
        barLegend.Children.Add(CreateLegendItem(Colors.Navy, "Férteis", false));
        barLegend.Children.Add(CreateLegendItem(Colors.Green, "Nasc", false));
        barLegend.Children.Add(CreateLegendItem(Colors.LightGreen, "Ajuda", false));
        barLegend.Children.Add(CreateLegendItem(Colors.Black, "Ebr_M", false));
        barLegend.Children.Add(CreateLegendItem(Colors.Black, "Morte_F", false));
        barLegend.Children.Add(CreateLegendItem(Colors.Yellow, "S_Gala", false));
        graficoSection.Children.Add(barLegend);
        content.Children.Add(graficoSection);

        var buttons = new HorizontalStackLayout
        {
            Spacing = 20,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(20, 20, 20, 0)
        };

        var saveButton = new Button
        {
            Text = "Salvar",
            Style = (Style)FindResource("ButtonSalvar"),
            TextColor = Colors.White,
            WidthRequest = 90
        };
        saveButton.SetBinding(Button.CommandProperty, new Binding("SaveCommand"));
        buttons.Children.Add(saveButton);

        var deleteButton = new Button
        {
            Text = "Excluir",
            Style = (Style)FindResource("ButtonExcluir"),
            TextColor = Colors.White,
            WidthRequest = 90
        };
        deleteButton.SetBinding(Button.CommandProperty, new Binding("DeleteCommand"));
        deleteButton.SetBinding(VisualElement.IsEnabledProperty,
            new Binding("_chocaId", converter: (IValueConverter)FindResource("StringNotNullOrEmptyConverter")));
        buttons.Children.Add(deleteButton);

        var cancelButton = new Button
        {
            Text = "Cancelar",
            BackgroundColor = Colors.Gray,
            TextColor = Colors.White,
            WidthRequest = 110
        };
        cancelButton.SetBinding(Button.CommandProperty, new Binding("CancelCommand"));
        buttons.Children.Add(cancelButton);

        content.Children.Add(buttons);
        scrollView.Content = content;
        rootGrid.Children.Add(scrollView);

        var busyOverlay = new BoxView { BackgroundColor = Color.FromArgb("#80000000") };
        busyOverlay.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsBusy"));
        Grid.SetRowSpan(busyOverlay, 2);
        Grid.SetColumnSpan(busyOverlay, 1);
        rootGrid.Children.Add(busyOverlay);

        var busyIndicator = new ActivityIndicator
        {
            Color = Colors.DarkOrange,
            WidthRequest = 80,
            HeightRequest = 80,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };
        busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("IsBusy"));
        busyIndicator.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsBusy"));
        Grid.SetRowSpan(busyIndicator, 2);
        rootGrid.Children.Add(busyIndicator);

        Content = rootGrid;
    }

    /// <summary>
    /// Checks page resources before application resources. If neither holds the key it throws
    /// KeyNotFoundException, which aborts page construction.
    /// </summary>
    private object FindResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        throw new KeyNotFoundException($"StaticResource not found for key {key}");
    }

    private static StackLayout CreateTab(int column, string activePath, string commandPath, string icon, string text)
    {
        var tab = new StackLayout { Padding = new Thickness(10) };
        Grid.SetColumn(tab, column);
        // One trigger per boolean state gives the active tab a dark orange background and every
        // other tab a light gray one. The label triggers below set the text to white or black to
        // match.
        tab.Triggers.Add(CreateDataTrigger(typeof(StackLayout), activePath, "True", VisualElement.BackgroundColorProperty, Colors.DarkOrange));
        tab.Triggers.Add(CreateDataTrigger(typeof(StackLayout), activePath, "False", VisualElement.BackgroundColorProperty, Colors.LightGray));

        var tap = new TapGestureRecognizer();
        // The tap command name is resolved against the view model, so a misspelled path leaves the
        // tab unresponsive without any error.
        tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(commandPath));
        tab.GestureRecognizers.Add(tap);

        tab.Children.Add(new Image
        {
            Source = ImageSource.FromFile(icon),
            WidthRequest = 30,
            HeightRequest = 30,
            Aspect = Aspect.AspectFit,
            HorizontalOptions = LayoutOptions.Center
        });

        var label = new Label
        {
            Text = text,
            FontSize = 12,
            HorizontalOptions = LayoutOptions.Center
        };
        label.Triggers.Add(CreateDataTrigger(typeof(Label), activePath, "True", Label.TextColorProperty, Colors.White));
        label.Triggers.Add(CreateDataTrigger(typeof(Label), activePath, "False", Label.TextColorProperty, Colors.Black));
        tab.Children.Add(label);

        return tab;
    }

    private static DataTrigger CreateDataTrigger(Type targetType, string path, string value, BindableProperty property, Color color)
    {
        var trigger = new DataTrigger(targetType)
        {
            Binding = new Binding(path),
            Value = value
        };
        trigger.Setters.Add(new Setter { Property = property, Value = color });
        return trigger;
    }

    private static StackLayout CreateSection(string visiblePath)
    {
        var section = new StackLayout();
        // Uses the same path as the matching tab's triggers, so a tab and its section become
        // active together.
        section.SetBinding(VisualElement.IsVisibleProperty, new Binding(visiblePath));
        return section;
    }

    private static Grid CreateFieldRow(string caption, View input, Thickness margin, Color borderBackground)
    {
        // The caption column sizes to its text and the bordered input fills the remaining width.
        var row = new Grid
        {
            ColumnSpacing = 10,
            Margin = margin,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            }
        };
        row.Children.Add(new Label
        {
            Text = caption,
            TextColor = Colors.Black,
            VerticalOptions = LayoutOptions.Center
        });

        var border = new Border
        {
            Stroke = Brush.DarkOrange,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
            BackgroundColor = borderBackground,
            Padding = new Thickness(4),
            Content = input
        };
        Grid.SetColumn(border, 1);
        row.Children.Add(border);

        return row;
    }

    private static Entry CreateEntry(string textPath, bool numeric)
    {
        var entry = new Entry
        {
            BackgroundColor = Colors.Transparent,
            TextColor = Colors.Black
        };
        entry.SetBinding(Entry.TextProperty, new Binding(textPath));
        // Only the soft keyboard changes. The text is still bound as a string and nothing here
        // validates it.
        if (numeric)
            entry.Keyboard = Keyboard.Numeric;
        return entry;
    }

    private static DatePicker CreateDatePicker(string datePath)
    {
        var picker = new DatePicker
        {
            Format = "dd/MM/yyyy",
            TextColor = Colors.Black,
            BackgroundColor = Colors.Transparent
        };
        picker.SetBinding(DatePicker.DateProperty, new Binding(datePath));
        return picker;
    }

    private static Label CreateChartTitle(string text)
    {
        return new Label
        {
            Text = text,
            TextColor = Colors.DarkOrange,
            FontAttributes = FontAttributes.Bold,
            FontSize = 18,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 12)
        };
    }

    private static HorizontalStackLayout CreateLegendItem(Color color, string text, bool centered)
    {
        var item = new HorizontalStackLayout { Spacing = 4 };
        // When set, vertically centres the swatch and its text within the legend row.
        if (centered)
            item.VerticalOptions = LayoutOptions.Center;
        item.Children.Add(new BoxView
        {
            WidthRequest = 16,
            HeightRequest = 16,
            Color = color
        });
        item.Children.Add(new Label
        {
            Text = text,
            TextColor = Colors.Black,
            VerticalOptions = LayoutOptions.Center
        });
        return item;
    }
}
