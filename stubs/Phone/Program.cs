// Stand-in for the phone: does what Android does to launch the app (MainApplication, then the
// MainLauncher activity, on one UI thread), fills the parts of MAUI a platform fills (dispatcher,
// main thread, preferences) and is the screen and the finger: typed commands on standard input.
using System.Globalization;
using System.Reflection;
using Android.Content;
using Android.Phone;

Phone.Start();
DeviceCommands.Register();
PushCommands.Register();
Phone.ReadCommands();

static class Phone
{
    public static readonly UiLoop Ui = new();
    public static Android.App.Activity Activity { get; private set; }

    /// <summary>The app's types, where Android finds its Application and its MainLauncher activity.</summary>
    static readonly Type[] App = Assembly.Load("Termostato").GetTypes();

    /// <summary>The typed commands: name, usage shown by help, and what it does with the rest of the line.</summary>
    public static readonly Dictionary<string, (string Usage, Action<string> Run)> Commands = new()
    {
        ["help"] = ("help  lists the commands", _ => Help()),
        ["screen"] = ("screen  prints the page on display, numbered, and any open alert or prompt", _ => Ui.Run(Screen.Print)),
        ["menu"] = ("menu [title]  lists the flyout menu, or taps its item with that title", Menu),
        ["tap"] = ("tap <n>  taps element n of the screen", n => Ui.Run(() => Screen.Tap(Screen.Find(n)))),
        ["hold"] = ("hold <n> <ms>  keeps button n pressed that long", Hold),
        ["type"] = ("type <n> <text>  sets the text of entry n", a => Ui.Run(() => Screen.Type(Screen.Find(Word(a, 0)), Word(a, 1)))),
        ["date"] = ("date <n> <dd/MM/yyyy>  picks a date in date picker n", a => Ui.Run(() => Screen.Date(Screen.Find(Word(a, 0)), Word(a, 1)))),
        ["slide"] = ("slide <n> <value>  moves slider n to value", a => Ui.Run(() => Screen.Slide(Screen.Find(Word(a, 0)), Word(a, 1)))),
        ["answer"] = ("answer <button>  presses a button of the open alert or system prompt", Answer),
        ["back"] = ("back  presses Android's Back button (unhandled, Android closes the app's screen)", _ => Ui.Run(Back)),
        ["launch"] = ("launch  opens the app again after Back closed it (same process, new activity)", _ => Launch()),
        ["wait"] = ("wait <ms>  lets the app run that long", ms => Thread.Sleep(int.Parse(ms))),
        ["channels"] = ("channels  lists the app's notification channels", _ => Channels()),
        ["quit"] = ("quit  closes the app and the phone", _ => Quit()),
    };

    public static void Start()
    {
        // This fixes the app's default culture to pt-BR. On a phone, the culture follows the
        // user's language settings.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("pt-BR");
        DispatcherProvider.SetCurrent(Ui);
        SetHost(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => Ui.IsUiThread), (Action<Action>)(work => Ui.Dispatch(work)));
        SetHost(typeof(Preferences), "SetDefault", new PhonePreferences());

        Ui.Run(() =>
        {
            var application = (Android.App.Application)Activator.CreateInstance(
                App.Single(t => t.IsDefined(typeof(Android.App.ApplicationAttribute))), IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);
            application.OnCreate();
        });
        Launch();
    }

    /// <summary>Android starts the MainLauncher activity: created, then resumed.</summary>
    static void Launch()
    {
        // This refuses a second launch while the activity lives. On Android, opening an app that
        // is already running brings its existing activity back to the front.
        if (Activity != null)
            throw new ArgumentException("o app já está aberto");
        var launcher = App.Single(t => t.GetCustomAttribute<Android.App.ActivityAttribute>()?.MainLauncher == true);
        Activity = Ui.Run(() =>
        {
            var activity = (Android.App.Activity)Activator.CreateInstance(launcher);
            // The launch intent carries only the MAIN action. Android's launcher also adds the
            // LAUNCHER category and the NEW_TASK flag.
            activity.Intent = new Intent("android.intent.action.MAIN");
            activity.PerformCreate(null);
            activity.PerformResume();
            return activity;
        });
        Ui.Settle();
    }

    /// <summary>The host's part of MAUI that only internal methods reach.</summary>
    static void SetHost(Type type, string method, params object[] arguments)
        => type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, arguments);

    public static void ReadCommands()
    {
        while (true)
        {
            Console.Write("> ");
            var line = (Console.ReadLine() ?? "quit").Trim();
            if (line.Length == 0)
                continue;
            var name = Word(line, 0);
            try
            {
                if (Commands.TryGetValue(name, out var command))
                    command.Run(Word(line, 1));
                else
                    PhoneLog.Write($"comando desconhecido: {name} (help lista os comandos)");
            }
            catch (Exception e) when (e is ArgumentException or FormatException or IndexOutOfRangeException)
            {
                PhoneLog.Write("erro: " + e.Message);
            }
            catch (Exception e)
            {
                PhoneLog.Write("[erro no app] " + e);
            }
            Ui.Settle();
        }
    }

    /// <summary>Word 0 of the text, or (index 1) all that follows it.</summary>
    static string Word(string text, int index)
    {
        var parts = text.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        return index < parts.Length ? parts[index].Trim() : "";
    }

    static void Help()
    {
        foreach (var (usage, _) in Commands.Values)
            PhoneLog.Write(usage);
    }

    static void Menu(string title) => Ui.Run(() =>
    {
        var items = Screen.Menu();
        if (title == "")
        {
            foreach (var item in items)
                PhoneLog.Write(item.Title + (item.Enabled ? "" : " (desabilitado)"));
            return;
        }
        var chosen = items.FirstOrDefault(i => string.Equals(i.Title, title, StringComparison.OrdinalIgnoreCase));
        if (chosen.Item == null)
            throw new ArgumentException($"o menu não tem \"{title}\"");
        if (!chosen.Enabled)
            PhoneLog.Write("(desabilitado: nada acontece)");
        else
            ((IShellController)Screen.Shell).OnFlyoutItemSelected(chosen.Item);
    });

    static void Hold(string args)
    {
        var button = Ui.Run(() => Screen.Find(Word(args, 0))) as IButtonController
            ?? throw new ArgumentException("só botões podem ser mantidos pressionados");
        var ms = int.Parse(Word(args, 1));
        Ui.Run(button.SendPressed);
        Thread.Sleep(ms);
        Ui.Run(button.SendReleased);
    }

    static void Answer(string button)
    {
        if (!Ui.Run(() => PhoneDialogs.Answer(button)))
            throw new ArgumentException(PhoneDialogs.Top == null ? "não há alerta aberto" : $"o alerta não tem o botão \"{button}\"");
    }

    static void Back()
    {
        if (Activity == null)
            throw new ArgumentException("o app está fechado (launch o abre)");
        if (!Application.Current.Windows[0].Page.SendBackButtonPressed())
        {
            // Android closes the activity; the process, and the app's singletons, live on.
            Activity.PerformDestroy();
            Activity = null;
            PhoneLog.Write("(o app não tratou Voltar: o Android fechou a tela; launch a abre de novo)");
        }
    }

    static void Channels()
    {
        foreach (var channel in Android.App.NotificationManager.Instance.NotificationChannels)
            PhoneLog.Write($"{channel.Id}: {channel.Name}");
    }

    static void Quit()
    {
        if (Activity != null)
            Ui.Run(Activity.PerformDestroy);
        Environment.Exit(0);
    }
}
