// Stand-in for Mono.Android and AndroidX: the Android API surface that MainActivity,
// MainApplication, Resource.cs and WifiService_Android use, with the same names and namespaces,
// answered by the phone (Android.Phone): its permissions, Bluetooth radio, Wi-Fi and prompts.
namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }
}

namespace Android.OS
{
    public enum BuildVersionCodes { O = 26, Tiramisu = 33 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always reports Tiramisu (33), whatever the host; on Android this is the device's own
            /// API level, so checks for older versions never take their other branch here.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }

    public class Bundle
    {
        readonly Dictionary<string, string> _values = new();
        public ICollection<string> KeySet() => _values.Keys;
        public bool ContainsKey(string key) => _values.ContainsKey(key);
        public string GetString(string key) => _values.TryGetValue(key, out var v) ? v : null;
        public void PutString(string key, string value) => _values[key] = value;
    }
}

namespace Android.Net
{
    public class Uri
    {
        Uri(string text) => Text = text;
        public string Text { get; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public override string ToString() => Text;
    }
}

namespace Android.Net.Wifi
{
    public class WifiInfo
    {
        public string SSID { get; set; }
    }

    public class WifiManager
    {
        /// <summary>The network the phone is on (PHONE_WIFI_SSID), quoted as Android gives it.</summary>
        public WifiInfo ConnectionInfo { get; set; } = new()
        {
            SSID = Environment.GetEnvironmentVariable("PHONE_WIFI_SSID") is { Length: > 0 } ssid ? $"\"{ssid}\"" : "<unknown ssid>"
        };
    }
}

namespace Android.Graphics
{
    public readonly record struct Color(byte R, byte G, byte B, byte A = 255)
    {
        public static Color Yellow => new(255, 255, 0);
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400,
        SmallestScreenSize = 0x800, Density = 0x1000,
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        /// <summary>
        /// GetIdentifier below ignores defPackage and searches only this app's designer class,
        /// picking the nested class by capitalizing defType ("raw" becomes Raw); Android resolves
        /// the name in the package it is given.
        /// </summary>
        static Type Designer(string defType) => typeof(_Microsoft.Android.Resource.Designer.ResourceConstant)
            .GetNestedType(char.ToUpperInvariant(defType[0]) + defType[1..]);

        /// <summary>Finds a resource id by name in the app's resource designer; 0 when none.</summary>
        public virtual int GetIdentifier(string name, string defType, string defPackage)
            => Designer(defType)?.GetField(name)?.GetRawConstantValue() as int? ?? 0;

        /// <summary>The name of a resource id (what the phone says when it plays a sound).</summary>
        public static string NameOf(int id, string defType) => Designer(defType)?.GetFields()
            .FirstOrDefault(f => f.GetRawConstantValue() is int value && value == id)?.Name ?? id.ToString();
    }
}

namespace Android.Content
{
    public class Intent
    {
        public Intent() { }
        public Intent(string action) => Action = action;
        public string Action { get; set; }
        public Android.OS.Bundle Extras { get; set; }
    }

    public abstract class Context
    {
        public const string NotificationService = "notification";
        public const string WifiService = "wifi";

        /// <summary>
        /// A fixed name; on Android this comes from the installed app's manifest.
        /// </summary>
        public virtual string PackageName => "com.privelor.termostato";

        /// <summary>
        /// Only these two names give a service, and WifiService builds a new manager on each call;
        /// any other name gives null here, even those Android serves.
        /// </summary>
        public virtual object GetSystemService(string name) => name switch
        {
            NotificationService => Android.App.NotificationManager.Instance,
            WifiService => new Android.Net.Wifi.WifiManager(),
            _ => null,
        };
    }
}

namespace Android.Media
{
    public enum AudioUsageKind { Notification = 5 }

    public enum AudioContentType { Sonification = 4 }

    public class AudioAttributes
    {
        public AudioUsageKind Usage { get; private set; }
        public AudioContentType ContentType { get; private set; }

        public class Builder
        {
            readonly AudioAttributes _attributes = new();
            public Builder SetUsage(AudioUsageKind usage) { _attributes.Usage = usage; return this; }
            public Builder SetContentType(AudioContentType type) { _attributes.ContentType = type; return this; }
            /// <summary>
            /// Returns the same object the builder keeps changing, so later Set calls alter
            /// attributes already built; Android's Build makes a new AudioAttributes.
            /// </summary>
            public AudioAttributes Build() => _attributes;
        }
    }

    public class MediaPlayer
    {
        public int ResourceId { get; private set; }
        public static MediaPlayer Create(Android.Content.Context context, int resid) => new MediaPlayer { ResourceId = resid };
        public event EventHandler Completion;

        /// <summary>The phone plays no audio: the sound ends as soon as it starts.</summary>
        public void Start()
        {
            Android.Phone.PhoneLog.Write("[som] tocando " + Android.Content.Res.Resources.NameOf(ResourceId, "raw"));
            Completion?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Releases nothing, as nothing was loaded.
        /// </summary>
        public void Release() { }
    }
}

namespace Android.Bluetooth
{
    public class BluetoothDevice
    {
        public BluetoothDevice(string address) => Address = address;
        public string Address { get; }
    }

    public class BluetoothAdapter
    {
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";
        /// <summary>
        /// Always an adapter here; on Android DefaultAdapter is null on a device with no Bluetooth.
        /// </summary>
        public static BluetoothAdapter DefaultAdapter { get; } = new();

        /// <summary>The phone's Bluetooth radio; it starts as PHONE_BLUETOOTH says (on unless "off").</summary>
        public bool IsEnabled { get; set; } = Environment.GetEnvironmentVariable("PHONE_BLUETOOTH") != "off";
    }
}

namespace Android.App
{
    using Android.Content;
    using Android.Content.PM;

    public enum Result { Canceled = 0, Ok = -1 }

    public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string Description { get; set; }
        public Android.Net.Uri Sound { get; private set; }
        public Android.Media.AudioAttributes SoundAttributes { get; private set; }
        public Android.Graphics.Color LightColor { get; set; }
        public bool LightsEnabled { get; private set; }
        public bool VibrationEnabled { get; private set; }

        public void SetSound(Android.Net.Uri sound, Android.Media.AudioAttributes attributes)
        {
            Sound = sound;
            SoundAttributes = attributes;
        }

        public void EnableLights(bool lights) => LightsEnabled = lights;
        public void EnableVibration(bool vibration) => VibrationEnabled = vibration;
    }

    public class NotificationManager
    {
        /// <summary>The one manager of the app, as Context.GetSystemService gives it.</summary>
        public static NotificationManager Instance { get; } = new();

        readonly Dictionary<string, NotificationChannel> _channels = new();
        public IReadOnlyCollection<NotificationChannel> NotificationChannels => _channels.Values;
        public NotificationChannel GetNotificationChannel(string channelId) => _channels.GetValueOrDefault(channelId);
        /// <summary>
        /// Replaces any channel with the same id whole; Android keeps an existing channel's sound,
        /// lights and vibration and updates only a few fields such as its name.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel) => _channels[channel.Id] = channel;
    }

    public class Application : Context
    {
        public static Context Context { get; protected set; }

        public virtual void OnCreate() { }
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; }
        public virtual Android.Content.Res.Resources Resources { get; } = new();

        // What Android calls on the activity; the phone stand-in calls these.
        public void PerformCreate(Android.OS.Bundle savedInstanceState) => OnCreate(savedInstanceState);
        public void PerformResume() => OnResume();
        public void PerformNewIntent(Intent intent) => OnNewIntent(intent);
        public void PerformDestroy() => OnDestroy();

        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState) { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnResume() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        /// <summary>Only the request to turn Bluetooth on is known: the system asks the user, then
        /// the radio follows the answer and OnActivityResult gets it.</summary>
        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            if (intent.Action != Android.Bluetooth.BluetoothAdapter.ActionRequestEnable)
                throw new NotSupportedException("The phone stand-in cannot start " + intent.Action);
            Android.Phone.PhoneDialogs.Show("sistema", "Um app quer ativar o Bluetooth.", new[] { "Permitir", "Negar" }, answer =>
            {
                var ok = answer == "Permitir";
                if (ok)
                    Android.Bluetooth.BluetoothAdapter.DefaultAdapter.IsEnabled = true;
                OnActivityResult(requestCode, ok ? Result.Ok : Result.Canceled, null);
            });
        }
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Android.App.Activity { }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        /// <summary>The system asks the user once for all of them; the answer goes to every one.</summary>
        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode)
        {
            var names = string.Join(", ", permissions.Select(p => p[(p.LastIndexOf('.') + 1)..]));
            Android.Phone.PhoneDialogs.Show("sistema", $"Permitir que o app use {names}?", new[] { "Permitir", "Negar" }, answer =>
            {
                var granted = answer == "Permitir";
                if (granted)
                    AndroidX.Core.Content.ContextCompat.Grant(permissions);
                var result = granted ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied;
                activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(_ => result).ToArray());
            });
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        const string File = "permissions.json";

        /// <summary>Answered from the permissions the user granted on this phone (kept in its data folder).</summary>
        public static Android.Content.PM.Permission CheckSelfPermission(Android.Content.Context context, string permission)
            => Android.Phone.PhoneData.Load<List<string>>(File).Contains(permission)
                ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied;

        internal static void Grant(IEnumerable<string> permissions)
            => Android.Phone.PhoneData.Save(File, Android.Phone.PhoneData.Load<List<string>>(File).Union(permissions).ToList());
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    /// <summary>The resource ids Android's build would generate from Platforms/Android/Resources.</summary>
    public partial class ResourceConstant
    {
        public partial class Raw
        {
            public const int alerta2 = 0x7f100000;
            public const int voltou = 0x7f100001;
        }
    }
}
