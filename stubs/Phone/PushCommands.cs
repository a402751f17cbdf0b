// The phone's commands for push messages (stubs/Plugin.FirebasePushNotification).
using Android.Phone;
using Plugin.FirebasePushNotification;

static class PushCommands
{
    public static void Register()
    {
        Phone.Commands["notify"] = ("notify key=value;key=value  a data message arrives (title, body, sound, navigateTo) with the app in the foreground", Notify);
        Phone.Commands["notifications"] = ("notifications  lists the messages in the tray", _ => List());
        Phone.Commands["open"] = ("open <n>  taps message n of the tray", Open);
    }

    /// <summary>As FCM does, the message reaches the app off the UI thread.</summary>
    static void Notify(string text)
    {
        var data = new Dictionary<string, object>();
        foreach (var pair in text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = pair.Split('=', 2, StringSplitOptions.TrimEntries);
            if (parts.Length < 2 || parts[0] == "")
                throw new ArgumentException($"\"{pair}\" não é chave=valor");
            data[parts[0]] = parts[1];
        }
        if (data.Count == 0)
            throw new ArgumentException("uso: notify title=…;body=…;sound=…;navigateTo=…");
        FirebasePushNotificationManager.Entregar(data);
    }

    static void List()
    {
        var tray = FirebasePushNotificationManager.Bandeja;
        if (tray.Count == 0)
            PhoneLog.Write("(nenhuma notificação)");
        for (var i = 0; i < tray.Count; i++)
            PhoneLog.Write($"{i + 1}. " + string.Join(";", tray[i].Select(kv => $"{kv.Key}={kv.Value}")));
    }

    /// <summary>The tap brings the running (SingleTop) activity a new intent with the message's data.</summary>
    static void Open(string number)
    {
        var tray = FirebasePushNotificationManager.Bandeja;
        if (!int.TryParse(number, out var n) || n < 1 || n > tray.Count)
            throw new ArgumentException($"não há notificação {number} na bandeja");
        var intent = FirebasePushNotificationManager.Abrir(n - 1);
        Phone.Ui.Run(() => Phone.Activity.PerformNewIntent(intent));
    }
}
