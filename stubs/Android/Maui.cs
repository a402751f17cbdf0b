// Stand-in for MAUI's Android platform part (MauiApplication, MauiAppCompatActivity), which only
// the Android workload brings. As MAUI's platform does, it builds the app, creates the Window from
// the App, gives the Window, the Shell and each page a handler (here one that draws nothing: the
// phone stand-in prints the pages), realizes Shell content as navigation happens and shows
// alerts (here as the phone's dialogs).
using Android.Phone;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership) { }

        protected abstract MauiApp CreateMauiApp();

        public IServiceProvider Services { get; protected set; }
        public IApplication Application { get; protected set; }

        public override void OnCreate()
        {
            DependencyService.RegisterSingleton<IFontNamedSizeService>(new FontNamedSizes());
            Context = this;
            IPlatformApplication.Current = this;
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
        }
    }

    /// <summary>Android's named font sizes (XAML FontSize="Large" and the like).</summary>
    sealed class FontNamedSizes : IFontNamedSizeService
    {
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small or NamedSize.Caption => 12, NamedSize.Large => 18,
            NamedSize.Body or NamedSize.Subtitle => 16, NamedSize.Title => 24, _ => 14,
        };
    }

    public class MauiAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        IMauiContext _context;
        Window _window;

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            _context = new MauiContext(new PhoneServices(IPlatformApplication.Current.Services));
            var window = _window = (Window)IPlatformApplication.Current.Application.CreateWindow(new ActivationState(_context));
            Attach(window);
            Attach(window.Page);
            // Pages that come later (Shell content, pushed routes) get their handler as they arrive.
            window.DescendantAdded += (_, e) => Attach(e.Element);
            if (window.Page is Shell shell)
            {
                shell.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(Shell.CurrentState))
                        Realize(shell);
                };
            }
            ((IWindow)window).Created();
        }

        /// <summary>As on Android, the first page appears once the activity has been created and resumed.</summary>
        protected override void OnResume()
        {
            base.OnResume();
            ((IWindow)_window).Activated();
            if (_window.Page is Shell shell && shell.CurrentPage is null)
                Realize(shell);
        }

        /// <summary>The activity closes: its window goes (and with it the page on display).</summary>
        protected override void OnDestroy()
        {
            IWindow window = _window;
            window.Deactivated();
            window.Stopped();
            window.Destroying();
            base.OnDestroy();
        }

        /// <summary>Shell does not create the page of its current ShellContent by itself; a platform does.</summary>
        void Realize(Shell shell)
        {
            try
            {
                if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
                    Attach(content.GetOrCreateContent());
            }
            catch (Exception e)
            {
                // On a phone this would crash the app; MAUI's navigation would swallow it here.
                PhoneLog.Write("[erro no app] " + e);
            }
        }

        void Attach(Element element)
        {
            if (element is not (Window or Page) || element.Handler != null)
                return;
            IElementHandler handler = element is Window ? new WindowHandler() : new PageHandler();
            handler.SetMauiContext(_context);
            element.Handler = handler;
        }

        sealed class WindowHandler() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow, WindowHandler>())
        {
            protected override object CreatePlatformElement() => new();
        }

        sealed class PageHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, PageHandler>())
        {
            protected override object CreatePlatformView() => new();
        }

        /// <summary>The app's services, plus the keyed alert presenter MAUI asks a platform for.</summary>
        sealed class PhoneServices(IServiceProvider services) : IServiceProvider, IKeyedServiceProvider
        {
            const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";

            public object GetService(Type serviceType) => services.GetService(serviceType);

            public object GetKeyedService(Type serviceType, object serviceKey)
                => AlertKey.Equals(serviceKey) && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>)
                    ? (Func<Page, AlertArguments, Task<bool>>)ShowAlert
                    : (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

            public object GetRequiredKeyedService(Type serviceType, object serviceKey)
                => GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} keyed {serviceKey}");

            static Task<bool> ShowAlert(Page page, AlertArguments alert)
            {
                var answer = new TaskCompletionSource<bool>();
                var text = string.IsNullOrEmpty(alert.Message) ? alert.Title : $"{alert.Title}: {alert.Message}";
                PhoneDialogs.Show("alerta", text, new[] { alert.Accept, alert.Cancel }, pressed => answer.SetResult(pressed == alert.Accept));
                return answer.Task;
            }
        }
    }
}
