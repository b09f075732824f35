// Stand-in for Android.Net.Wifi (no Android here): the Wi-Fi manager over the simulated radio, with the
// members that the app's Wi-Fi code calls. Joining needs the SSID in reach and its quoted password as
// the key (an open access point: no key).
using Android.Content;

namespace Android.Net.Wifi
{
    public enum WifiMode { FullHighPerf = 3, FullLowLatency = 4 }

    public enum KeyManagementType { None = 0 }

    public enum SupplicantState { Disconnected, Completed }

    public class ScanResult
    {
        public string? Ssid { get; init; }
        public string? Capabilities { get; init; }
    }

    public class WifiConfiguration
    {
        public string? Ssid { get; set; }
        public string? PreSharedKey { get; set; }
        public int NetworkId { get; internal set; } = -1;
        public Java.Util.BitSet AllowedKeyManagement { get; } = new();
    }

    public class WifiInfo
    {
        public string? SSID { get; init; }
        public SupplicantState SupplicantState { get; init; }
        public int IpAddress { get; init; }
    }

    public class WifiNetworkSpecifier : NetworkSpecifier
    {
        public class Builder
        {
            public Builder SetSsid(string ssid) => this;
            public Builder SetWpa2Passphrase(string passphrase) => this;
            public WifiNetworkSpecifier Build() => new();
        }
    }

    public class WifiManager
    {
        public const string ScanResultsAvailableAction = "android.net.wifi.SCAN_RESULTS";

        readonly Context context;
        readonly List<WifiConfiguration> configured = [];
        int selectedId = -1;

        internal WifiManager(Context context) => this.context = context;

        public class WifiLock
        {
            public void Acquire() => Radio.WifiLocksHeld++;
            public void Release() => Radio.WifiLocksHeld--;
        }

        public bool IsWifiEnabled => Radio.WifiEnabled;

        public IList<ScanResult> ScanResults => Radio.WifiEnabled
            ? Radio.InReach.Select(a => new ScanResult { Ssid = a.Ssid, Capabilities = a.Capabilities }).ToList()
            : [];

        public IList<WifiConfiguration> ConfiguredNetworks => [.. configured];

        public WifiInfo ConnectionInfo => Radio.JoinedSsid is { } ssid
            ? new WifiInfo { SSID = $"\"{ssid}\"", SupplicantState = SupplicantState.Completed, IpAddress = 0x0204A8C0 }
            : new WifiInfo { SSID = "<unknown ssid>", SupplicantState = SupplicantState.Disconnected };

        /// <summary>Refused while Wi-Fi is off; otherwise the results are broadcast to the registered receivers.</summary>
        public bool StartScan()
        {
            if (!Radio.WifiEnabled)
                return false;
            Radio.ScansStarted++;
            context.SendBroadcast(new Intent(ScanResultsAvailableAction));
            return true;
        }

        public WifiLock CreateWifiLock(WifiMode mode, string tag) => new();

        public int AddNetwork(WifiConfiguration config)
        {
            config.NetworkId = configured.Count;
            configured.Add(config);
            return config.NetworkId;
        }

        /// <summary>
        /// Matches by object here and stores no change, while Android finds the network by
        /// NetworkId and updates its stored configuration.
        /// </summary>
        public int UpdateNetwork(WifiConfiguration config) =>
            configured.Contains(config) ? config.NetworkId : -1;

        public bool Disconnect()
        {
            Radio.Leave();
            return true;
        }

        /// <summary>
        /// No join happens here, whatever attemptConnect says, and only Reconnect joins the chosen
        /// network, while Android starts connecting when attemptConnect is true.
        /// </summary>
        public bool EnableNetwork(int networkId, bool attemptConnect)
        {
            selectedId = networkId;
            return networkId >= 0 && networkId < configured.Count;
        }

        public bool Reconnect()
        {
            var config = configured.ElementAtOrDefault(selectedId);
            return config != null && Radio.Join(config.Ssid ?? "", config.PreSharedKey);
        }
    }
}

namespace Java.Util
{
    public class BitSet
    {
        /// <summary>
        /// Set records nothing here, while Java's BitSet turns the bit on.
        /// </summary>
        public void Set(int index) { }
    }
}
