// Stand-in for the Plugin.FirebasePushNotification package and Firebase's FirebaseApp: the push
// client that MainActivity initialises and listens to.
using Android.App;
using Android.Content;

namespace Plugin.FirebasePushNotification
{
    public delegate void FirebasePushNotificationTokenEventHandler(object source, FirebasePushNotificationTokenEventArgs e);
    public delegate void FirebasePushNotificationDataEventHandler(object source, FirebasePushNotificationDataEventArgs e);
    public delegate void FirebasePushNotificationResponseEventHandler(object source, FirebasePushNotificationResponseEventArgs e);

    public class FirebasePushNotificationTokenEventArgs : EventArgs
    {
        public FirebasePushNotificationTokenEventArgs(string token) => Token = token;
        public string Token { get; }
    }

    public class FirebasePushNotificationDataEventArgs : EventArgs
    {
        public FirebasePushNotificationDataEventArgs(IDictionary<string, object> data) => Data = data;
        public IDictionary<string, object> Data { get; }
    }

    public class FirebasePushNotificationResponseEventArgs : EventArgs
    {
        public FirebasePushNotificationResponseEventArgs(IDictionary<string, object> data) => Data = data;
        public IDictionary<string, object> Data { get; }
    }

    public interface IFirebasePushNotification
    {
        event FirebasePushNotificationTokenEventHandler OnTokenRefresh;
        event FirebasePushNotificationDataEventHandler OnNotificationReceived;
        event FirebasePushNotificationResponseEventHandler OnNotificationOpened;
        string Token { get; }
        void Subscribe(string topic);
    }

    public static class CrossFirebasePushNotification
    {
        public static IFirebasePushNotification Current { get; } = new FirebasePushNotificationManager();
    }

    /// <summary>
    /// The push client: its token is kept with the phone's data (push.json), so it survives a
    /// restart. The phone delivers messages through Entregar and opens them from the tray.
    /// </summary>
    public class FirebasePushNotificationManager : IFirebasePushNotification
    {
        const string Arquivo = "push.json";
        static FirebasePushNotificationManager Atual => (FirebasePushNotificationManager)CrossFirebasePushNotification.Current;

        public event FirebasePushNotificationTokenEventHandler OnTokenRefresh;
        public event FirebasePushNotificationDataEventHandler OnNotificationReceived;
        public event FirebasePushNotificationResponseEventHandler OnNotificationOpened;

        public string Token { get; private set; }
        public List<string> Topicos { get; } = new();

        /// <summary>Messages delivered and not yet opened, as the phone's notification tray.</summary>
        public static List<IDictionary<string, object>> Bandeja { get; } = new();

        public void Subscribe(string topic)
        {
            Topicos.Add(topic);
            Android.Phone.PhoneLog.Write($"[push] inscrito no tópico {topic}");
        }

        public static void Initialize(Context context, bool resetToken, bool createDefaultNotificationChannel = true, bool autoRegistration = true)
        {
            var dados = Android.Phone.PhoneData.Load<Dictionary<string, string>>(Arquivo);
            if (dados.TryGetValue("token", out var token))
            {
                Atual.Token = token;
                return;
            }
            Atual.Token = dados["token"] = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            Android.Phone.PhoneData.Save(Arquivo, dados);
            // A new token is announced a moment later, as FCM does once it has registered.
            _ = Task.Delay(500).ContinueWith(_ =>
                Atual.OnTokenRefresh?.Invoke(Atual, new FirebasePushNotificationTokenEventArgs(Atual.Token)));
        }

        /// <summary>Raises OnNotificationOpened with the intent's extras when they carry a message.</summary>
        public static void ProcessIntent(Activity activity, Intent intent, bool enableDelayedResponse = true)
        {
            var extras = intent?.Extras;
            if (extras is null || extras.KeySet().Count == 0)
                return;
            var dados = extras.KeySet().ToDictionary(k => k, k => (object)extras.GetString(k));
            Atual.OnNotificationOpened?.Invoke(Atual, new FirebasePushNotificationResponseEventArgs(dados));
        }

        /// <summary>A data message arrives with the app in the foreground; it also stays in the tray.</summary>
        public static void Entregar(IDictionary<string, object> dados)
        {
            Bandeja.Add(dados);
            Atual.OnNotificationReceived?.Invoke(Atual, new FirebasePushNotificationDataEventArgs(dados));
        }

        /// <summary>Tapping message n of the tray: it leaves the tray and its data become the intent's extras.</summary>
        public static Intent Abrir(int n)
        {
            var dados = Bandeja[n];
            Bandeja.RemoveAt(n);
            var extras = new Android.OS.Bundle();
            foreach (var (chave, valor) in dados)
                extras.PutString(chave, valor?.ToString());
            return new Intent { Extras = extras };
        }
    }
}

namespace Firebase
{
    public class FirebaseApp
    {
        public static FirebaseApp InitializeApp(Android.Content.Context context) => new FirebaseApp();
    }
}
