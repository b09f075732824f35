/*
 * Declares platform operations for opening the Wi-Fi and cellular settings, checking whether each
 * is enabled, scanning for Wi-Fi networks, connecting to one, reading the bound SSID and releasing
 * that connection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VeldaNo;

public interface IConfigurator
{
    void OpenWifiSettings();
    void OpenCellularSettings();
    bool IsWifiEnabled();
    bool IsCellularDataEnabled();

    Task<List<WifiNetwork>> ScanWifiNetworksAsync();
    Task<bool> ConnectToWifiAsync(string ssid, string password, bool keepConnection, Action onLost = null, CancellationToken token = default);
    Task<string> GetBoundWifiSsidAsync();
    void ReleaseWifiConnection();
}
