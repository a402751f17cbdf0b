using Android.App;
using Android.Content;
using Android.Net;
using Android.Net.Wifi;
using Microsoft.Maui.ApplicationModel;
using Privelor.Services;


namespace Privelor.Platforms.Android
{
    public class WifiService_Android : IWifiService
    {
        /// <summary>
        /// Returns string.Empty, never null, when a permission is denied or no Wi-Fi info is
        /// available.
        /// </summary>
        public async Task<string> GetConnectedSsidAsync()
        {
            // exige permissão de localização em runtime
            var status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            if (status != PermissionStatus.Granted)
                return string.Empty;

            // exige permissão de Network State
            var netStatus = await Permissions.RequestAsync<Permissions.NetworkState>();
            if (netStatus != PermissionStatus.Granted)
                return string.Empty;

            // obtém a informação de Wi-Fi via WifiManager
            var wifiManager = (WifiManager)global::Android.App.Application.Context.GetSystemService(Context.WifiService);
            // ConnectionInfo can be null when no network is connected.
            var info = wifiManager.ConnectionInfo;
            if (info == null || string.IsNullOrWhiteSpace(info.SSID))
                return string.Empty;

            // o SSID vem entre aspas "\"NomeRede\""; tiramos as aspas
            return info.SSID.Trim('"');
        }
    }
}
