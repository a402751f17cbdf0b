/*
 * Hosts the MAUI app on Android and connects device features to it. On creation it builds sound
 * notification channels, starts Firebase push, asks for the notification permission and hooks the
 * token, received and opened events. A token is saved only once a DeviceId preference exists. A
 * received push shows an alert and plays a raw sound. An opened push or new intent carrying
 * navigateTo=logs sends Shell to the logs page. A messenger request starts a Bluetooth flow: it
 * gathers the Connect and Scan permissions, asks the system to enable the adapter, and broadcasts
 * the outcome as a string message.
 */
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.OS;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using CommunityToolkit.Mvvm.Messaging;
using Privelor.Messages;
using Privelor.Services;
using Plugin.FirebasePushNotification;
using System;

namespace Privelor;

/// <summary>
/// SingleTop delivers a launch aimed at the running instance to OnNewIntent instead of stacking a
/// new activity, and the listed configuration changes are handled without recreating it.
/// </summary>
[Activity(
    Theme = "@style/Maui.SplashTheme",
    MainLauncher = true,
    LaunchMode = LaunchMode.SingleTop,
    ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density
)]
public class MainActivity : MauiAppCompatActivity
{
    /// <summary>
    /// Built in OnCreate from the AppState in the app's service container; it is a separate object
    /// from the FirebaseService singleton registered in MauiProgram.
    /// </summary>
    private FirebaseService _firebaseService;

    /// <summary>
    /// The push client is one object for the whole process, so each activity keeps its handlers
    /// here and takes them off in OnDestroy; a recreated activity would otherwise add its own
    /// beside the old ones.
    /// </summary>
    private FirebasePushNotificationTokenEventHandler? _aoAtualizarToken;
    private FirebasePushNotificationDataEventHandler? _aoReceberNotificacao;
    private FirebasePushNotificationResponseEventHandler? _aoAbrirNotificacao;

    /// <summary>
    /// Request codes matched in OnActivityResult and OnRequestPermissionsResult; only the two
    /// Bluetooth codes are handled there, so the notification permission result goes to the base
    /// class.
    /// </summary>
    private const int RequestBluetoothEnable = 1234;
    private const int RequestBluetoothPermissions = 2001;
    private const int RequestNotificationId = 3001;


    private void CreateSoundChannel(string channelId, string channelName, string soundFileName)
    {
        if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            return;

        var notificationManager = (NotificationManager)GetSystemService(NotificationService);

        // Canal já existe: não recriar
        if (notificationManager.GetNotificationChannel(channelId) != null)
            return;

        var channel = new NotificationChannel(channelId, channelName, NotificationImportance.High)
        {
            Description = $"Notificações com som {soundFileName}"
        };

        // Usar Context.PackageName em vez de ApplicationContext.PackageName
        var soundUri = Android.Net.Uri.Parse("android.resource://" + this.PackageName + "/raw/" + soundFileName);
        var audioAttributes = new AudioAttributes.Builder()
            .SetUsage(AudioUsageKind.Notification)
            .SetContentType(AudioContentType.Sonification)
            .Build();

        channel.SetSound(soundUri, audioAttributes);
        notificationManager.CreateNotificationChannel(channel);
    }

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        // Initialize Firebase
        // Resolver AppState via DI e criar FirebaseService sem chamar construtor interno
        var appState = IPlatformApplication.Current.Services.GetService<AppState>();
        _firebaseService = new FirebaseService(appState);

        // Criar canais com som
        CreateSoundChannel("alerta2", "Alerta Chocadeira", "alerta2");
        CreateSoundChannel("voltou", "Chocadeira Restaurou", "voltou");

        Firebase.FirebaseApp.InitializeApp(this);
        FirebasePushNotificationManager.Initialize(this, true, true, true);

        // Criar canal FCM com som
        if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
        {
            // Unlike CreateSoundChannel, this runs on every launch without an existence check;
            // creating a channel with an id that already exists keeps the sound, lights and
            // vibration it was first given.
            var defaultChannel = new NotificationChannel("default", "Canal Padrão", NotificationImportance.High)
            {
                Description = "Notificações gerais do app"
            };

            var soundUri = Android.Net.Uri.Parse("android.resource://" + PackageName + "/raw/alerta2");
            var audioAttributes = new AudioAttributes.Builder()
                .SetContentType(AudioContentType.Sonification)
                .SetUsage(AudioUsageKind.Notification)
                .Build();

            defaultChannel.SetSound(soundUri, audioAttributes);
            defaultChannel.EnableLights(true);
            defaultChannel.LightColor = Android.Graphics.Color.Yellow;
            defaultChannel.EnableVibration(true);

            ((NotificationManager)GetSystemService(NotificationService)).CreateNotificationChannel(defaultChannel);
        }

        FirebasePushNotificationManager.ProcessIntent(this, Intent, true);

        // Solicita permissão de notificação (Android 13+)
        if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
        {
            if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.PostNotifications) != Android.Content.PM.Permission.Granted)
            {
                ActivityCompat.RequestPermissions(this, new[] { Android.Manifest.Permission.PostNotifications }, RequestNotificationId);
            }
        }

        // Salva token quando atualizado (re-registra se já tiver device)
        CrossFirebasePushNotification.Current.OnTokenRefresh += _aoAtualizarToken = async (s, e) =>
        {
            // A refresh that comes before a DeviceId is saved is not stored, because
            // SaveTokenToFirebaseAsync returns early.
            await SaveTokenToFirebaseAsync(e.Token);
        };

        // Tenta salvar token inicial (se já disponível no momento do app start)
        var currentToken = CrossFirebasePushNotification.Current.Token;

        if (!string.IsNullOrWhiteSpace(currentToken))
        {
            // OnCreate does not wait for this save.
            _ = SaveTokenToFirebaseAsync(currentToken);
        }

        // Notificação recebida com app em foreground
        CrossFirebasePushNotification.Current.OnNotificationReceived += _aoReceberNotificacao = (s, e) =>
        {
            // A missing key falls back to the default text, while a key present with a null value
            // gives null.
            var title = e.Data.TryGetValue("title", out var t) ? t?.ToString() : "Sem título";
            var body = e.Data.TryGetValue("body", out var b) ? b?.ToString() : "Sem mensagem";
            // The value names a raw resource; PlaySound plays alerta2 when that name does not
            // resolve.
            var soundName = e.Data.TryGetValue("sound", out var s2) ? s2.ToString() : "alerta2";

            // Exibe alerta enquanto o app está em primeiro plano
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                // UI calls must run on the main thread. With no MainPage no alert is shown, but
                // the sound below still plays.
                Microsoft.Maui.Controls.Application.Current.MainPage?.DisplayAlert(title, body, "OK");
            });

            // Toca o som específico enviado pelo Firebase
            PlaySound(soundName);
        };

        // Notificação aberta (app em background ou fechado)
        CrossFirebasePushNotification.Current.OnNotificationOpened += _aoAbrirNotificacao = (s, e) =>
        {
            // Only the value "logs" navigates; any other value, or no navigateTo key, leaves the
            // app where it opened.
            if (e.Data.TryGetValue("navigateTo", out var nav) && nav?.ToString() == "logs")
            {
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await Shell.Current.GoToAsync("//LogsPage?tab=logs");
                });
            }
        };
        FirebasePushNotificationManager.ProcessIntent(this, Intent, true);

        // Inscrever para receber notificações FCM: fixado no tópico 'all' (sem seleção automática)
        CrossFirebasePushNotification.Current.Subscribe("all");

        // Shared code starts the Bluetooth flow by sending AtivarBluetoothMessage; the messenger
        // holds this activity only weakly as recipient.
        WeakReferenceMessenger.Default.Register<AtivarBluetoothMessage>(this, (r, m) =>
        {
            SolicitarAtivacaoBluetooth();
        });
    }

    /// <summary>
    /// With SingleTop, a notification tap while this activity is on top arrives here, and the
    /// extras get the same navigateTo=logs rule as the opened handler.
    /// </summary>
    protected override void OnNewIntent(Intent intent)
    {
        base.OnNewIntent(intent);

        FirebasePushNotificationManager.ProcessIntent(this, intent, true);

        // Verifica se veio por clique da notificação
        if (intent.Extras != null && intent.Extras.ContainsKey("navigateTo"))
        {
            var nav = intent.Extras.GetString("navigateTo");
            if (nav == "logs")
            {
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await Shell.Current.GoToAsync("//LogsPage?tab=logs");
                });
            }
        }
    }

    protected override void OnResume()
    {
        base.OnResume();
    }

    protected override void OnDestroy()
    {
        CrossFirebasePushNotification.Current.OnTokenRefresh -= _aoAtualizarToken;
        CrossFirebasePushNotification.Current.OnNotificationReceived -= _aoReceberNotificacao;
        CrossFirebasePushNotification.Current.OnNotificationOpened -= _aoAbrirNotificacao;
        base.OnDestroy();
    }

    /// <summary>
    /// Re-checks all state on each call, which lets OnRequestPermissionsResult call it again after
    /// a grant. With no adapter it stops; missing permissions are requested first. The system
    /// enable screen opens only when both permissions are granted and the adapter is off; an
    /// adapter already on ends the flow with no message.
    /// </summary>
    private void SolicitarAtivacaoBluetooth()
    {
        var adapter = BluetoothAdapter.DefaultAdapter;

        if (adapter == null)
        {
            return;
        }

        var permissionsNeeded = new List<string>();

        if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.BluetoothConnect) != Permission.Granted)
        {
            permissionsNeeded.Add(Android.Manifest.Permission.BluetoothConnect);
        }

        if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.BluetoothScan) != Permission.Granted)
        {
            permissionsNeeded.Add(Android.Manifest.Permission.BluetoothScan);
        }

        if (permissionsNeeded.Any())
        {
            ActivityCompat.RequestPermissions(this, permissionsNeeded.ToArray(), RequestBluetoothPermissions);

            return;
        }

        if (!adapter.IsEnabled)
        {
            var enableIntent = new Intent(BluetoothAdapter.ActionRequestEnable);

            StartActivityForResult(enableIntent, RequestBluetoothEnable);
        }
    }

    /// <summary>
    /// Only a Bluetooth request with every permission granted resumes the flow; a denial or any
    /// other code goes to the base class and no result message is sent.
    /// </summary>
    public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
    {
        if (requestCode == RequestBluetoothPermissions)
        {
            if (grantResults.All(r => r == Permission.Granted))
            {
                SolicitarAtivacaoBluetooth();

                return;
            }
        }

        base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
    }

    /// <summary>
    /// Result.Ok becomes "BluetoothAtivado" and any other result "BluetoothNegado", sent to every
    /// ValueChangedMessage&lt;string&gt; recipient.
    /// </summary>
    protected override void OnActivityResult(int requestCode, Result resultCode, Intent? data)
    {
        if (requestCode == RequestBluetoothEnable)
        {
            string result = resultCode == Result.Ok ? "BluetoothAtivado" : "BluetoothNegado";

            WeakReferenceMessenger.Default.Send(new CommunityToolkit.Mvvm.Messaging.Messages.ValueChangedMessage<string>(result));

            return;
        }

        base.OnActivityResult(requestCode, resultCode, data);
    }

    /// <summary>
    /// Stores the token against the DeviceId kept in preferences; without one it returns at once,
    /// so a token seen before device setup is saved only by a later refresh or launch. Exceptions
    /// from the service are caught and discarded.
    /// </summary>
    private async Task SaveTokenToFirebaseAsync(string token)
    {
        var deviceId = Microsoft.Maui.Storage.Preferences.Default.Get<string>("DeviceId", string.Empty);

        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        try
        {
            await _firebaseService.SaveFcmTokenAsync(deviceId, token);
        }
        catch (Exception)
        {
        }
    }

    private void PlaySound(string name)
    {
        // GetIdentifier returns 0 for a name with no matching raw file, so such a name plays
        // alerta2 instead.
        int resId = Resources.GetIdentifier(name, "raw", this.PackageName);

        if (resId == 0)
        {
            resId = Resource.Raw.alerta2; // fallback
        }

        // A new player is created for each notification and released when its sound ends.
        var player = MediaPlayer.Create(this, resId);
        player.Completion += (_, _) => player.Release();

        player.Start();
    }
}
