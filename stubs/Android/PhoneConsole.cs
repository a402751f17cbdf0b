// Stand-in for the phone's own parts that Android's API reaches: its console (what a person would
// see or hear), its data folder (what the phone keeps between runs) and its dialogs (alerts and
// system prompts waiting for an answer). stubs/Phone shows them; other stand-ins print through
// PhoneLog.
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Android.Phone
{
    public static class PhoneLog
    {
        public static void Write(string line) => Console.WriteLine(line);
    }

    /// <summary>The folder where the phone keeps its data: PHONE_DATA_DIR, else ./phone-data.</summary>
    public static class PhoneData
    {
        public static string Folder { get; } = Path.GetFullPath(
            Environment.GetEnvironmentVariable("PHONE_DATA_DIR") is { Length: > 0 } dir ? dir : "phone-data");

        static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static T Load<T>(string file) where T : new()
        {
            var path = Path.Combine(Folder, file);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : new T();
        }

        public static void Save<T>(string file, T value)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, file), JsonSerializer.Serialize(value, Options));
        }
    }

    /// <summary>An alert or system prompt on the screen; the user answers it with one of its buttons.</summary>
    public sealed record PhoneDialog(string Kind, string Text, string[] Buttons, Action<string> Answered)
    {
        public override string ToString() => $"[{Kind}] {Text} " + string.Join(" ", Buttons.Select(b => $"[{b}]"));
    }

    public static class PhoneDialogs
    {
        static readonly List<PhoneDialog> Open = new();

        /// <summary>The dialog on top, the one an answer goes to.</summary>
        public static PhoneDialog Top { get { lock (Open) return Open.LastOrDefault(); } }

        public static void Show(string kind, string text, string[] buttons, Action<string> answered)
        {
            var dialog = new PhoneDialog(kind, text, buttons.Where(b => !string.IsNullOrEmpty(b)).ToArray(), answered);
            lock (Open) Open.Add(dialog);
            PhoneLog.Write(dialog.ToString());
        }

        /// <summary>Presses a button of the top dialog; false when there is no dialog with that button.</summary>
        public static bool Answer(string button)
        {
            var dialog = Top;
            var pressed = dialog?.Buttons.FirstOrDefault(b => string.Equals(b, button, StringComparison.OrdinalIgnoreCase));
            if (pressed == null)
                return false;
            lock (Open) Open.Remove(dialog);
            dialog.Answered(pressed);
            return true;
        }
    }
}
