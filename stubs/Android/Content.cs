// Stand-in for Android.App and Android.Content (no Android here): the application context, intents
// and broadcast receivers, with the members that the app's Wi-Fi code calls.
namespace Android.App
{
    public static class Application
    {
        public static Content.Context Context { get; internal set; } = new();
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000 }

    [Flags]
    public enum ReceiverFlags { NotExported = 4 }

    public class Intent(string? action)
    {
        public string? Action { get; } = action;

        /// <summary>
        /// The flags are dropped here, while Android's SetFlags stores them on the intent before
        /// returning it.
        /// </summary>
        public Intent SetFlags(ActivityFlags flags) => this;
    }

    public class IntentFilter(string action)
    {
        public string Action { get; } = action;
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context? context, Intent? intent);
    }

    public class Context
    {
        public const string WifiService = "wifi";
        public const string ConnectivityService = "connectivity";

        readonly Net.Wifi.WifiManager wifiManager;
        readonly Net.ConnectivityManager connectivityManager = new();
        readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> receivers = [];

        public Context() => wifiManager = new(this);

        public object? GetSystemService(string name) => name switch
        {
            WifiService => wifiManager,
            ConnectivityService => connectivityManager,
            _ => null
        };

        /// <summary>The phone would open the screen; the stand-in records the intent's action.</summary>
        public void StartActivity(Intent intent)
        {
            lock (Radio.StartedActions)
                Radio.StartedActions.Add(intent.Action ?? "");
        }

        public Intent? RegisterReceiver(BroadcastReceiver? receiver, IntentFilter filter)
        {
            lock (receivers)
                receivers.Add((receiver!, filter));
            return null;
        }

        /// <summary>
        /// The flags are ignored here, while Android applies them to the receiver's registration.
        /// </summary>
        public Intent? RegisterReceiver(BroadcastReceiver? receiver, IntentFilter filter, ReceiverFlags flags) =>
            RegisterReceiver(receiver, filter);

        /// <summary>As on Android, a receiver that is not registered throws.</summary>
        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (receivers)
                if (receivers.RemoveAll(r => r.Receiver == receiver) == 0)
                    throw new ArgumentException("Receiver not registered");
        }

        /// <summary>
        /// Receivers run at once on the calling thread here, while Android delivers a sent
        /// broadcast later on the main thread.
        /// </summary>
        internal void SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> targets;
            lock (receivers)
                targets = receivers.Where(r => r.Filter.Action == intent.Action).Select(r => r.Receiver).ToList();
            foreach (var receiver in targets)
                receiver.OnReceive(this, intent);
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionWifiSettings = "android.settings.WIFI_SETTINGS";
        public const string ActionWirelessSettings = "android.settings.WIRELESS_SETTINGS";

        public static class Panel
        {
            public const string ActionInternetConnectivity = "android.settings.panel.action.INTERNET_CONNECTIVITY";
        }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string NearbyWifiDevices = "android.permission.NEARBY_WIFI_DEVICES";
        }
    }
}
