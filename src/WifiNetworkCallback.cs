/*
 * Adapts ConnectivityManager network callbacks to optional delegates, so callers can pass lambdas
 * for availability, unavailability and loss; a null delegate makes that event do nothing.
 */
using Android.Net;

namespace VeldaNo;

internal class WifiNetworkCallback(Action<Network>? onAvailable, Action? onUnavailable, Action<Network>? onLost) : ConnectivityManager.NetworkCallback
{
    private readonly Action<Network>? onAvailable = onAvailable;
    private readonly Action? onUnavailable = onUnavailable;
    private readonly Action<Network>? onLost = onLost;

    public override void OnAvailable(Network network) => onAvailable?.Invoke(network);
    public override void OnUnavailable() => onUnavailable?.Invoke();
    public override void OnLost(Network network) => onLost?.Invoke(network);
}
