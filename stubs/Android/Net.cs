// Stand-in for Android.Net and Java.Net (no Android here): the connectivity manager over the simulated
// radio, with the members that the app's Wi-Fi code calls.
namespace Android.Net
{
    public enum TransportType { Cellular = 0, Wifi = 1 }

    public enum NetCapability { Internet = 12, Validated = 16 }

    public class Network
    {
        internal Network(TransportType transport) => Transport = transport;

        internal TransportType Transport { get; }
    }

    public class NetworkCapabilities
    {
        readonly TransportType transport;

        internal NetworkCapabilities(TransportType transport) => this.transport = transport;

        public bool HasTransport(TransportType type) => type == transport;

        public object? TransportInfo => transport == TransportType.Wifi
            ? (App.Application.Context.GetSystemService(Content.Context.WifiService) as Wifi.WifiManager)?.ConnectionInfo
            : null;
    }

    public abstract class NetworkSpecifier { }

    public class NetworkRequest
    {
        public class Builder
        {
            /// <summary>
            /// Each builder call ignores its argument here, so every built request is the same,
            /// while Android records the transports, capabilities and specifier.
            /// </summary>
            public Builder AddTransportType(TransportType type) => this;
            public Builder RemoveCapability(NetCapability capability) => this;
            public Builder SetNetworkSpecifier(NetworkSpecifier specifier) => this;
            public NetworkRequest Build() => new();
        }
    }

    public class LinkAddress
    {
        public Java.Net.InetAddress? Address { get; }
    }

    public class LinkProperties
    {
        public IList<LinkAddress> LinkAddresses { get; } = [];
    }

    public class ConnectivityManager
    {
        readonly List<NetworkCallback> callbacks = [];
        readonly Network wifi = new(TransportType.Wifi);
        readonly Network cellular = new(TransportType.Cellular);

        public class NetworkCallback
        {
            public virtual void OnAvailable(Network network) { }
            public virtual void OnUnavailable() { }
            public virtual void OnLost(Network network) { }
        }

        /// <summary>The joined Wi-Fi network, else cellular data when it is on.</summary>
        public Network? ActiveNetwork =>
            Radio.JoinedSsid != null ? wifi : Radio.CellularData ? cellular : null;

        public Network? BoundNetworkForProcess { get; private set; }

        public NetworkCapabilities? GetNetworkCapabilities(Network? network) =>
            network == null ? null : new NetworkCapabilities(network.Transport);

        /// <summary>
        /// Always succeeds here, even for a network that is gone, while Android returns false when
        /// binding fails.
        /// </summary>
        public bool BindProcessToNetwork(Network? network)
        {
            BoundNetworkForProcess = network;
            return true;
        }

        /// <summary>
        /// The request is ignored and OnAvailable is never called here, while Android filters by
        /// the request and reports matching networks as they come up.
        /// </summary>
        public void RegisterNetworkCallback(NetworkRequest request, NetworkCallback callback)
        {
            lock (callbacks)
                callbacks.Add(callback);
        }

        /// <summary>Android 10+ only; the API 29 paths do not run here.</summary>
        public void RequestNetwork(NetworkRequest request, NetworkCallback callback) =>
            throw new PlatformNotSupportedException("RequestNetwork needs Android 10");

        public LinkProperties? GetLinkProperties(Network? network) =>
            throw new PlatformNotSupportedException("GetLinkProperties is only used on Android 10");

        /// <summary>As on Android, a callback that is not registered throws.</summary>
        public void UnregisterNetworkCallback(NetworkCallback callback)
        {
            lock (callbacks)
                if (!callbacks.Remove(callback))
                    throw new ArgumentException("NetworkCallback was not registered");
        }

        internal void OnWifiLost()
        {
            List<NetworkCallback> targets;
            lock (callbacks)
                targets = [.. callbacks];
            foreach (var callback in targets)
                callback.OnLost(wifi);
        }
    }
}

namespace Java.Net
{
    public class InetAddress
    {
        public bool IsLoopbackAddress { get; }
        public bool IsLinkLocalAddress { get; }
    }
}
