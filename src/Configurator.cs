/*
 * Reports and changes the device's Wi-Fi state on Android: it checks whether Wi-Fi or cellular
 * data is in use, opens system settings screens, scans for nearby networks and joins a chosen
 * network. ConnectToWifiAsync takes a Wi-Fi lock and then picks a path. From API 29 it requests
 * the network through a specifier and waits for an IP address; older releases edit the saved
 * network list and poll the connection. Both paths try to bind the whole process to the network
 * and keep one network callback in a shared field. ReleaseWifiConnection undoes the callback, the
 * binding and the lock, and a first attempt calls it before starting.
 */
using System.Runtime.Versioning;
using Android.Content;
using Android.Net;
using Android.Net.Wifi;
using Microsoft.Maui.ApplicationModel;

namespace VeldaNo;

public class Configurator : IConfigurator
{
    /// <summary>
    /// Fetched on the first ConnectToWifiAsync call and then reused by both connect paths,
    /// WaitForIpAsync and ReleaseWifiConnection; the query methods fetch their own instance
    /// instead.
    /// </summary>
    private ConnectivityManager? connectivityManager;
    /// <summary>
    /// The network callback from the latest connect attempt; each connect path unregisters the
    /// earlier one before storing its own, and ReleaseWifiConnection clears it.
    /// </summary>
    private WifiNetworkCallback? activeNetworkCallback;
    private WifiManager.WifiLock? wifiLock;

    public bool IsWifiEnabled()
    {
        var wifiManager = Android.App.Application.Context.GetSystemService(Context.WifiService) as WifiManager;
        // A missing WifiManager counts as disabled, since the null-conditional yields null and
        // null == true is false.
        return wifiManager?.IsWifiEnabled == true;
    }

    public bool IsCellularDataEnabled()
    {
        var cm = Android.App.Application.Context
            .GetSystemService(Context.ConnectivityService) as ConnectivityManager;

        // Only the active default network is inspected, so an enabled but unused cellular radio
        // reports false.
        var network = cm?.ActiveNetwork;
        if (network == null)
            return false;

        var capabilities = cm!.GetNetworkCapabilities(network);

        // True only when the active network uses cellular and not Wi-Fi; a network that reports
        // both transports returns false.
        return
            capabilities?.HasTransport(TransportType.Cellular) == true &&
            capabilities.HasTransport(TransportType.Wifi) == false;
    }

    public void OpenWifiSettings()
    {
        var intent = new Intent(Android.Provider.Settings.ActionWifiSettings);
        // NewTask is required because the activity is started from the application context rather
        // than from an activity.
        intent.SetFlags(ActivityFlags.NewTask);
        Android.App.Application.Context.StartActivity(intent);
    }

    public void OpenCellularSettings()
    {
        // From API 29 this opens the internet connectivity panel; older releases go to the general
        // wireless settings screen.
        var action = OperatingSystem.IsAndroidVersionAtLeast(29)
            ? Android.Provider.Settings.Panel.ActionInternetConnectivity
            : Android.Provider.Settings.ActionWirelessSettings;

        var intent = new Intent(action);
        intent.SetFlags(ActivityFlags.NewTask);
        Android.App.Application.Context.StartActivity(intent);
    }

    public async Task<List<WifiNetwork>> ScanWifiNetworksAsync()
    {
        // A denied permission ends the scan with an empty list rather than an exception.
        if (await Permissions.RequestAsync<Permissions.LocationWhenInUse>() != PermissionStatus.Granted)
            return [];

        // Android 13+ also needs NEARBY_WIFI_DEVICES
        if (OperatingSystem.IsAndroidVersionAtLeast(33))
        {
            if (await Permissions.RequestAsync<NearbyWifiPermission>() != PermissionStatus.Granted)
                return [];
        }

        var context = Android.App.Application.Context;
        var wifiManager = context.GetSystemService(Context.WifiService) as WifiManager;

        if (wifiManager == null)
            return [];

        // The timeout below completes this source with TrySetResult, so it has no effect if the
        // task has already finished; the receiver is handed the same source.
        var tcs = new TaskCompletionSource<List<WifiNetwork>>();
        var receiver = new WifiScanReceiver(wifiManager, tcs);

        // From API 34 a receiver registered at runtime must state its export flag; NotExported
        // still gets the system's scan broadcast.
        if (OperatingSystem.IsAndroidVersionAtLeast(34))
        {
            context.RegisterReceiver(
                receiver,
                new IntentFilter(WifiManager.ScanResultsAvailableAction),
                ReceiverFlags.NotExported);
        }
        else
        {
            context.RegisterReceiver(
                receiver,
                new IntentFilter(WifiManager.ScanResultsAvailableAction));
        }

        // When the system refuses the scan request, the receiver is removed and the last cached
        // results are returned at once.
        if (!wifiManager.StartScan())
        {
            // Scan rejected, use cached results
            try { context.UnregisterReceiver(receiver); } catch { }

            // Entries with an empty SSID are dropped, each SSID appears once even if several
            // access points share it, and the list is sorted by name; a network needs a password
            // when its capability string mentions WPA or WEP.
            return wifiManager.ScanResults
                ?.Where(r => !string.IsNullOrEmpty(r.Ssid))
                .Select(r => new WifiNetwork
                {
                    SSID = r.Ssid,
                    RequiresPassword = r.Capabilities?.Contains("WPA") == true 
                                    || r.Capabilities?.Contains("WEP") == true
                })
                .DistinctBy(n => n.SSID)
                .OrderBy(n => n.SSID)
                .ToList() ?? [];
        }

        // Wait for the receiver with a timeout
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            // After 15 seconds without a result, this removes the receiver and completes the task
            // with whatever the system has cached.
            cts.Token.Register(() =>
            {
                // Timed out, use cached results
                try { context.UnregisterReceiver(receiver); } catch { }

                var cached = wifiManager.ScanResults
                    ?.Where(r => !string.IsNullOrEmpty(r.Ssid))
                    .Select(r => new WifiNetwork
                    {
                        SSID = r.Ssid,
                        RequiresPassword = r.Capabilities?.Contains("WPA") == true 
                                           || r.Capabilities?.Contains("WEP") == true
                    })
                    .DistinctBy(n => n.SSID)
                    .OrderBy(n => n.SSID)
                    .ToList() ?? [];

                tcs.TrySetResult(cached);
            });

            var results = await tcs.Task;
            // The empty catch absorbs the error raised when the timeout callback has already
            // unregistered the receiver.
            try { context.UnregisterReceiver(receiver); } catch { }

            return results;
        }
        finally
        {
            // Disposing the source stops its pending timer once the results are in.
            cts?.Dispose();
        }
    }

    /// <summary>
    /// Wraps the nearby Wi-Fi devices permission so it can go through Permissions.RequestAsync; the
    /// true flag marks it as a runtime permission.
    /// </summary>
    private sealed class NearbyWifiPermission : Permissions.BasePlatformPermission
    {
        public override (string, bool)[] RequiredPermissions =>
            [(global::Android.Manifest.Permission.NearbyWifiDevices, true)];
    }

    /// <summary>
    /// first marks the opening attempt of a sequence: only then is earlier state released and a
    /// 5-second pause added. Returns false when no ConnectivityManager is available.
    /// </summary>
    public async Task<bool> ConnectToWifiAsync(string ssid, string password, bool first, Action? onLost = null, CancellationToken cancellationToken = default)
    {
        var context = Android.App.Application.Context;

        connectivityManager ??= context
            .GetSystemService(Context.ConnectivityService) as ConnectivityManager;

        if (connectivityManager == null)
            return false;

        if (first)
        {
            // Ensure no stale callback lingers from a previous attempt
            ReleaseWifiConnection();
            
            // This fixed pause does not observe cancellationToken, so a cancel takes effect only
            // after it ends.
            await Task.Delay(TimeSpan.FromSeconds(5));
        }

        // Hold Wi-Fi at full power, don't let the system sleep it
        var wifiManager = context.GetSystemService(Context.WifiService) as WifiManager;
        // FullLowLatency is used from API 29 and FullHighPerf before that.
        var lockMode = OperatingSystem.IsAndroidVersionAtLeast(29)
            ? WifiMode.FullLowLatency
            : WifiMode.FullHighPerf;
        // Every call creates and acquires a new lock; a lock still held from an earlier call is
        // released first, so ReleaseWifiConnection has only the most recent one to free.
        wifiLock?.Release();
        wifiLock = wifiManager?.CreateWifiLock(lockMode, "LorlabexIoTSetup");
        wifiLock?.Acquire();

        if (OperatingSystem.IsAndroidVersionAtLeast(29))
        {
            return await ConnectWithSpecifierAsync(ssid, password, onLost, cancellationToken);
        }
        else
        {
            return await ConnectLegacyAsync(ssid, password, wifiManager, onLost, cancellationToken);
        }
    }

    [SupportedOSPlatform("android29.0")]
    private async Task<bool> ConnectWithSpecifierAsync(string ssid, string password, Action? onLost, CancellationToken ct)
    {
        // Completes with true after binding and an IP address, or with false on unavailability,
        // failed binding, IP timeout or cancellation.
        var tcs = new TaskCompletionSource<bool>();

        using var registration = ct.Register(() =>
        {
            try
            {
                connectivityManager?.UnregisterNetworkCallback(activeNetworkCallback!);
            }
            catch { }

            tcs.TrySetResult(false);
        });

        var specifier = new WifiNetworkSpecifier.Builder()
            .SetSsid(ssid);

        // Only a WPA2 passphrase is set, so an empty password leaves the specifier open.
        if (!string.IsNullOrEmpty(password))
            specifier.SetWpa2Passphrase(password);

        // Dropping the internet and validated capabilities lets the request match a network that
        // offers no internet access.
        var request = new NetworkRequest.Builder()
            .AddTransportType(TransportType.Wifi)
            .RemoveCapability(NetCapability.Internet)
            .RemoveCapability(NetCapability.Validated)
            .SetNetworkSpecifier(specifier.Build())
            .Build();

        // A retry without a release replaces the earlier request's callback, which is unregistered first
        try { if (activeNetworkCallback != null) connectivityManager!.UnregisterNetworkCallback(activeNetworkCallback); } catch { }

        activeNetworkCallback = new WifiNetworkCallback(
            onAvailable: network =>
            {
                // Binding sends all of the process's sockets through this network; if binding
                // fails, the attempt reports false.
                if (!connectivityManager!.BindProcessToNetwork(network))
                {
                    tcs.TrySetResult(false);
                    return;
                }

                // Wait for DHCP to assign an IP address before proceeding
                _ = Task.Run(async () => 
                {
                    var ipReady = await WaitForIpAsync(network);
                    tcs.TrySetResult(ipReady);
                });
            },
            onUnavailable: () => tcs.TrySetResult(false),
            onLost: network => onLost?.Invoke()
        );

        connectivityManager!.RequestNetwork(request, activeNetworkCallback);

        return await tcs.Task;
    }

    [SupportedOSPlatform("android29.0")]
    private async Task<bool> WaitForIpAsync(Android.Net.Network network, int timeoutMs = 15_000)
    {
        // Checks every 500 ms until the deadline, about 30 rounds for the default 15 000 ms.
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            var linkProps = connectivityManager!.GetLinkProperties(network);
            // An address counts only if it is neither loopback nor link-local, so a lone
            // 169.254.x.x or fe80:: address keeps the loop waiting.
            if (linkProps?.LinkAddresses.Any(a => !a.Address!.IsLoopbackAddress && !a.Address.IsLinkLocalAddress) == true)
                return true;
            await Task.Delay(500);
        }
        return false;
    }

    private async Task<bool> ConnectLegacyAsync(string ssid, string password, WifiManager? wifiManager, Action? onLost, CancellationToken cancellationToken = default)
    {
        if (wifiManager == null)
            return false;

        var networkId = -1;
        // Saved configurations hold the SSID in double quotes, so the lookup compares against the
        // quoted form.
        var existing = wifiManager.ConfiguredNetworks?.FirstOrDefault(n => n.Ssid == $"\"{ssid}\"");

        if (existing != null)
        {
            if (!string.IsNullOrEmpty(password))
            {
                existing.PreSharedKey = $"\"{password}\"";
                var updated = wifiManager.UpdateNetwork(existing);
                // UpdateNetwork returns -1 on failure, and the saved entry's own id is used
                // instead.
                networkId = updated != -1 ? updated : existing.NetworkId;
            }
            else
            {
                networkId = existing.NetworkId;
            }
        }

        // Reached when no saved entry matched: a new one is added, open when the password is empty
        // and with a pre-shared key otherwise.
        if (networkId == -1)
        {
            var config = new WifiConfiguration { Ssid = $"\"{ssid}\"" };

            if (string.IsNullOrEmpty(password))
            {
                config.AllowedKeyManagement.Set((int)KeyManagementType.None);
            }
            else
            {
                config.PreSharedKey = $"\"{password}\"";
            }

            networkId = wifiManager.AddNetwork(config);

            if (networkId == -1)
                return false;
        }

        // Disconnecting, enabling the entry with the other networks disabled, then reconnecting
        // moves the device onto the chosen network.
        wifiManager.Disconnect();
        wifiManager.EnableNetwork(networkId, true);
        wifiManager.Reconnect();

        // Polls every 500 ms for up to 40 rounds, about 20 s, and gives up if the SSID never
        // matches. Cancelling the token ends the polling with OperationCanceledException.
        for (var i = 0; i < 40; i++)
        {
            await Task.Delay(500, cancellationToken);
            var info = wifiManager.ConnectionInfo;
            if (info?.SSID == $"\"{ssid}\"")
            {
                // Either a completed supplicant handshake or a nonzero IPv4 address counts as
                // connected.
                if (info.SupplicantState == SupplicantState.Completed || info.IpAddress != 0)
                {
                    var activeNet = connectivityManager?.ActiveNetwork;
                    if (activeNet != null)
                        connectivityManager?.BindProcessToNetwork(activeNet);

                    RegisterLegacyLostCallback(onLost);

                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// RegisterNetworkCallback only listens and requests no network, so the loss of any Wi-Fi
    /// network calls onLost.
    /// </summary>
    private void RegisterLegacyLostCallback(Action? onLost)
    {
        var request = new NetworkRequest.Builder()
            .AddTransportType(TransportType.Wifi)
            .Build();

        // A retry without a release replaces the earlier callback, which is unregistered first
        try { if (activeNetworkCallback != null) connectivityManager?.UnregisterNetworkCallback(activeNetworkCallback); } catch { }

        activeNetworkCallback = new WifiNetworkCallback(
            onAvailable: _ => { },
            onUnavailable: () => { },
            onLost: _ => onLost?.Invoke()
        );

        connectivityManager?.RegisterNetworkCallback(request, activeNetworkCallback);
    }

    /// <summary>
    /// Reports the SSID of the network the process is bound to, not the default network. Returns
    /// null when nothing is bound, the bound network is not Wi-Fi, or the name is unavailable.
    /// </summary>
    public Task<string?> GetBoundWifiSsidAsync()
    {
        var context = Android.App.Application.Context;
        var cm = context.GetSystemService(Context.ConnectivityService) as ConnectivityManager;
        var network = cm?.BoundNetworkForProcess;

        if (network == null)
            return Task.FromResult<string?>(null);

        var capabilities = cm!.GetNetworkCapabilities(network);
        if (capabilities?.HasTransport(TransportType.Wifi) != true)
            return Task.FromResult<string?>(null);

        if (OperatingSystem.IsAndroidVersionAtLeast(31))
        {
            // From API 31 the SSID comes from the capabilities' transport info, and the <unknown
            // ssid> placeholder is mapped to null.
            if (capabilities.TransportInfo is WifiInfo wifiInfo && !string.IsNullOrEmpty(wifiInfo.SSID))
            {
                var ssid = wifiInfo.SSID.Replace("\"", "");
                return Task.FromResult<string?>(ssid == "<unknown ssid>" ? null : ssid);
            }
        }

        // Fallback via the Wi-Fi manager's connection info
        var wm = context.GetSystemService(Context.WifiService) as WifiManager;
        var fallbackSsid = wm?.ConnectionInfo?.SSID?.Replace("\"", "");
        return Task.FromResult<string?>(
            string.IsNullOrEmpty(fallbackSsid) || fallbackSsid == "<unknown ssid>" ? null : fallbackSsid);
    }

    public void ReleaseWifiConnection()
    {
        // Exchange reads and clears the field in one step, so two concurrent releases cannot both
        // unregister the same callback.
        var cb = Interlocked.Exchange(ref activeNetworkCallback, null);
        if (cb != null && connectivityManager != null)
        {
            try
            {
                connectivityManager.UnregisterNetworkCallback(cb);
            }
            catch
            {
            }

            try
            {
                // Passing null restores the default network routing; this runs only when a
                // callback was present.
                connectivityManager.BindProcessToNetwork(null);
            }
            catch
            {
            }
        }

        // Release the Wi-Fi performance lock
        var wl = Interlocked.Exchange(ref wifiLock, null);
        // The lock is released even when no callback was registered, and every step swallows
        // errors so releasing never throws.
        try
        {
            wl?.Release();
        }
        catch
        {
        }
    }
}
