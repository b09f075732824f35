/*
 * Turns a Wi-Fi scan-results broadcast into a sorted, de-duplicated list of named networks. The
 * list goes to whoever awaits the TaskCompletionSource handed in at construction.
 */
using Android.Content;
using Android.Net;
using Android.Net.Wifi;
using Microsoft.Maui.Graphics;

namespace VeldaNo
{
    class WifiScanReceiver : BroadcastReceiver
    {
        private readonly WifiManager wifiManager;
        /// <summary>
        /// Completed by the first broadcast; TrySetResult makes any later broadcast a no-op instead
        /// of throwing.
        /// </summary>
        private readonly TaskCompletionSource<List<WifiNetwork>> tcs;

        public WifiScanReceiver(WifiManager wifiManager, TaskCompletionSource<List<WifiNetwork>> tcs)
        {
            this.wifiManager = wifiManager;
            this.tcs = tcs;
        }

        public override void OnReceive(Context? context, Intent? intent)
        {
            // Networks with an empty SSID are dropped. A capability string containing WPA, WEP or
            // OWE marks a network as needing a password. Access points sharing one SSID collapse
            // to the first returned, whose flags decide RequiresPassword.
            var results = wifiManager.ScanResults?
                                     .Where(r => !string.IsNullOrEmpty(r.Ssid))
                                     .Select(r => new WifiNetwork
                                     {
                                         SSID = r.Ssid ?? string.Empty,
                                         RequiresPassword = (r.Capabilities?.Contains("WPA") == true ||
                                                             r.Capabilities?.Contains("WEP") == true ||
                                                             r.Capabilities?.Contains("OWE") == true)
                                     })
                                     .DistinctBy(n => n.SSID)
                                     .OrderBy(n => n.SSID)
                                     .ToList();

            // A null result list still completes the task, with an empty list.
            tcs.TrySetResult(results ?? new List<WifiNetwork>());
        }
    }
}
