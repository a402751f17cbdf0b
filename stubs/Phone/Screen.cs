// Stand-in for the phone's screen and the user's finger: prints the page on display as numbered
// lines and acts on those numbers as a finger would. Everything here runs on the UI thread.
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using Android.Phone;
using Microcharts.Maui;

static class Screen
{
    // A CollectionView shows nothing by itself: the views built for its items, kept per item so
    // the same screen keeps the same numbers and what is typed into an item stays there.
    static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> ItemViews = new();

    public static Shell Shell => Shell.Current;

    public static Page CurrentPage => Shell?.CurrentPage ?? Application.Current?.Windows.FirstOrDefault()?.Page;

    /// <summary>What a user sees, in order: the toolbar items, then every visible element.</summary>
    public static List<Element> Elements()
    {
        var page = CurrentPage;
        var shown = new List<Element>();
        if (page == null)
            return shown;
        shown.AddRange(page.ToolbarItems);
        Walk(page, shown);
        return shown;
    }

    static void Walk(Element element, List<Element> shown)
    {
        if (element is VisualElement { IsVisible: false })
            return;
        if (element is not Page && Describe(element) != null)
            shown.Add(element);
        foreach (var child in Children(element))
            Walk(child, shown);
    }

    static IEnumerable<Element> Children(Element element)
    {
        if (element is not ItemsView list)
            return element is IVisualTreeElement tree ? tree.GetVisualChildren().OfType<Element>() : [];
        var items = list.ItemsSource?.Cast<object>().ToList() ?? [];
        var views = ItemViews.GetOrCreateValue(list);
        if (items.Count == 0 && list.EmptyView != null)
            items.Add(list.EmptyView);
        foreach (var gone in views.Keys.Except(items).ToList())
            views.Remove(gone);
        // A view is built and kept for every item, off-screen ones too. On Android, a
        // CollectionView creates views only for the items scrolled into view and reuses them.
        return items.Select(item => views.TryGetValue(item, out var view) ? view : views[item] = Build(list, item));
    }

    static View Build(ItemsView list, object item)
    {
        if (item == list.EmptyView)
            return item as View ?? new Label { Text = item.ToString(), Parent = list };
        var template = list.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : list.ItemTemplate;
        var view = template?.CreateContent() as View ?? new Label { Text = item.ToString() };
        view.BindingContext = item;
        view.Parent = list; // so RelativeSource AncestorType bindings find the page's view model
        return view;
    }

    static string Describe(Element element) => element switch
    {
        ToolbarItem t => $"[barra {t.Text}]" + Disabled(t.IsEnabled),
        Label l => $"\"{(l.FormattedText?.ToString() ?? l.Text)?.ReplaceLineEndings(" ")}\"" + Colour(l.TextColor) + Tappable(l),
        Button b => $"[botão {b.Text}]" + Colour(b.BackgroundColor) + Disabled(b.IsEnabled),
        ImageButton b => $"[botão {Source(b.Source)}]" + Disabled(b.IsEnabled),
        Entry e => $"[entrada \"{e.Placeholder}\"] {e.Text}" + Disabled(e.IsEnabled),
        DatePicker d => $"[data {d.Date:dd/MM/yyyy}]" + Disabled(d.IsEnabled),
        Slider s => FormattableString.Invariant($"[deslizante {s.Value} de {s.Minimum} a {s.Maximum}]"),
        ChartView c => "[gráfico " + string.Join(", ", c.Chart?.Entries.Select(x => $"{x.Label}={x.ValueLabel ?? x.Value?.ToString()}") ?? []) + "]",
        Image i => $"[imagem {Source(i.Source)}]" + Tappable(i),
        ActivityIndicator { IsRunning: true } => "[carregando]",
        View v when Taps(v).Any() => "[tocável]",
        _ => null,
    };

    static string Colour(Color color) => color == null ? "" : $" [cor={color.ToArgbHex()}]";
    static string Disabled(bool enabled) => enabled ? "" : " (desabilitado)";
    static string Tappable(View view) => Taps(view).Any() ? " [tocável]" : "";
    static string Source(ImageSource source) => (source as FileImageSource)?.File ?? source?.ToString();
    static IEnumerable<TapGestureRecognizer> Taps(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>();

    public static void Print()
    {
        var page = CurrentPage;
        var title = string.IsNullOrEmpty(page?.Title) ? Shell?.CurrentItem?.CurrentItem?.CurrentItem?.Title : page.Title;
        PhoneLog.Write($"== {title} ==");
        var shown = Elements();
        for (var i = 0; i < shown.Count; i++)
            PhoneLog.Write($"{i + 1}. {Describe(shown[i])}");
        if (PhoneDialogs.Top is { } dialog)
            PhoneLog.Write(dialog.ToString());
    }

    public static Element Find(string number)
    {
        var shown = Elements();
        return int.TryParse(number, out var n) && n >= 1 && n <= shown.Count
            ? shown[n - 1]
            : throw new ArgumentException($"não há elemento {number} na tela");
    }

    /// <summary>A finger's tap: a button is pressed, clicked and released; a toolbar item runs; any
    /// other element is tapped through the tap gesture of the nearest element holding one.</summary>
    public static void Tap(Element element)
    {
        if (element is VisualElement { IsEnabled: false } or MenuItem { IsEnabled: false })
        {
            PhoneLog.Write("(desabilitado: nada acontece)");
            return;
        }
        switch (element)
        {
            // Here Clicked is raised before Released. On Android, MAUI's button raises Pressed and
            // Released from the touch and Clicked after the finger lifts, so Released comes first.
            case IButtonController button:
                button.SendPressed();
                button.SendClicked();
                button.SendReleased();
                return;
            case ToolbarItem item:
                ((IMenuItemController)item).Activate();
                return;
        }
        for (var e = element; e != null; e = e.Parent)
        {
            if (e is View view && Taps(view).ToList() is { Count: > 0 } taps)
            {
                // One tap fires every tap recognizer of the element, whatever its
                // NumberOfTapsRequired or Buttons, and passes no position. In MAUI, a recognizer
                // needing two taps fires only on a double tap.
                var send = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic);
                foreach (var tap in taps)
                    send.Invoke(tap, [view, null]);
                return;
            }
        }
        PhoneLog.Write("(nada acontece)");
    }

    /// <summary>
    /// The whole text is set at once and no Completed event is raised. A keyboard changes the text
    /// key by key and raises Completed on the return key.
    /// </summary>
    public static void Type(Element element, string text) => As<Entry>(element).Text = text;

    public static void Date(Element element, string date)
        => As<DatePicker>(element).Date = DateTime.ParseExact(date, "dd/MM/yyyy", CultureInfo.InvariantCulture);

    public static void Slide(Element element, string value)
        => As<Slider>(element).Value = double.Parse(value.Replace(',', '.'), CultureInfo.InvariantCulture);

    static T As<T>(Element element) where T : Element
        => element as T ?? throw new ArgumentException($"o elemento não é {typeof(T).Name}");

    /// <summary>The flyout's entries, as the flyout shows them.</summary>
    public static List<(string Title, bool Enabled, Element Item)> Menu()
        => ((IShellController)Shell).GenerateFlyoutGrouping().SelectMany(group => group).Select(item => item switch
        {
            MenuItem m => (m.Text, m.IsEnabled, item),
            BaseShellItem s => (s.Title, s.IsEnabled, item),
            _ => (item.ToString(), true, item),
        }).ToList();
}
