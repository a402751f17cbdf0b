// Stand-in for Android's SharedPreferences behind MAUI's Preferences: the values live in one JSON
// file (preferences.json) in the phone's data folder, so they last between runs.
using System.Globalization;
using Android.Phone;

sealed class PhonePreferences : IPreferences
{
    const string File = "preferences.json";
    readonly Dictionary<string, string> _values = PhoneData.Load<Dictionary<string, string>>(File);

    static string Key(string key, string sharedName) => string.IsNullOrEmpty(sharedName) ? key : sharedName + "/" + key;

    public bool ContainsKey(string key, string sharedName = null)
    {
        lock (_values) return _values.ContainsKey(Key(key, sharedName));
    }

    public void Remove(string key, string sharedName = null) => Change(v => v.Remove(Key(key, sharedName)));

    public void Clear(string sharedName = null) => Change(v =>
    {
        foreach (var key in v.Keys.Where(k => string.IsNullOrEmpty(sharedName) ? !k.Contains('/') : k.StartsWith(sharedName + "/")).ToList())
            v.Remove(key);
    });

    /// <summary>
    /// Set stores any value that Convert.ToString can render, and Get converts the text back to any
    /// type that Convert.ChangeType reaches. MAUI's Preferences instead throws
    /// NotSupportedException for types outside its fixed list.
    /// </summary>
    public void Set<T>(string key, T value, string sharedName = null) => Change(v =>
    {
        if (value == null)
            v.Remove(Key(key, sharedName));
        else
            v[Key(key, sharedName)] = value is DateTime or DateTimeOffset
                ? ((IFormattable)value).ToString("O", CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture);
    });

    public T Get<T>(string key, T defaultValue, string sharedName = null)
    {
        string text;
        lock (_values)
            if (!_values.TryGetValue(Key(key, sharedName), out text))
                return defaultValue;
        object value = typeof(T) == typeof(DateTime) ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
            : typeof(T) == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
            : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        return (T)value;
    }

    void Change(Action<Dictionary<string, string>> change)
    {
        lock (_values)
        {
            change(_values);
            PhoneData.Save(File, _values);
        }
    }
}
