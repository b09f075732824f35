// Stand-in for the phone's Wi-Fi radio (no Android here): the access points in reach and the switches
// a phone user would flip. The Android API stand-ins in this folder read and change it. A test sets it
// through its own calls; a manual run reads the access points from VELDANO_RADIO
// ("SSID|capabilities|password;..."; an open access point has no password).
namespace Android;

public static class Radio
{
    public sealed record AccessPoint(string Ssid, string Capabilities, string? Password = null);

    static List<AccessPoint> inReach = Parse(Environment.GetEnvironmentVariable("VELDANO_RADIO"));

    public static bool WifiEnabled { get; set; } = true;
    public static bool CellularData { get; set; }
    public static string? JoinedSsid { get; internal set; }
    public static int ScansStarted { get; internal set; }
    /// <summary>Wi-Fi locks acquired and not yet released (each keeps Wi-Fi at high power).</summary>
    public static int WifiLocksHeld { get; internal set; }
    public static List<string> StartedActions { get; } = [];

    /// <summary>Setting it drops the joined access point when it is no longer in reach.</summary>
    public static IReadOnlyList<AccessPoint> InReach
    {
        get => inReach;
        set
        {
            inReach = [.. value];
            if (JoinedSsid != null && !inReach.Any(a => a.Ssid == JoinedSsid))
                Leave();
        }
    }

    /// <summary>Starts over with nothing in reach, Wi-Fi on, no cellular data and a new context.</summary>
    public static void Reset()
    {
        inReach = [];
        WifiEnabled = true;
        CellularData = false;
        JoinedSsid = null;
        ScansStarted = 0;
        WifiLocksHeld = 0;
        StartedActions.Clear();
        App.Application.Context = new Content.Context();
    }

    internal static bool Join(string quotedSsid, string? quotedKey)
    {
        var ap = inReach.FirstOrDefault(a => $"\"{a.Ssid}\"" == quotedSsid);
        var expected = string.IsNullOrEmpty(ap?.Password) ? null : $"\"{ap.Password}\"";
        if (!WifiEnabled || ap == null || quotedKey != expected)
            return false;
        JoinedSsid = ap.Ssid;
        return true;
    }

    internal static void Leave()
    {
        if (JoinedSsid == null)
            return;
        JoinedSsid = null;
        var cm = (Net.ConnectivityManager)App.Application.Context.GetSystemService(Content.Context.ConnectivityService)!;
        cm.OnWifiLost();
    }

    static List<AccessPoint> Parse(string? text) =>
        (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(entry => entry.Split('|'))
            .Select(f => new AccessPoint(f[0], f.ElementAtOrDefault(1) ?? "[ESS]", f.ElementAtOrDefault(2)))
            .ToList();
}
