/*
 * Drives a step-by-step wizard that hands a home Wi-Fi network's credentials to a device reached
 * over the device's own Wi-Fi network. The phone scans for and joins the chosen home network to
 * prove the password, saves it to SecureStorage, and releases it. It then scans for device
 * networks by SSID prefix and joins one. Next it checks reachability with a GET, POSTs the
 * credentials as a form, and polls the device until it reports success, an error, or a shared
 * 3-minute budget runs out. currentStep tells the shared UI handlers which branch to take, ctx
 * carries the chosen SSIDs and passwords between steps, and _pageCts stops pending work once the
 * page disappears.
 */
using Microsoft.Extensions.DependencyInjection;
using VeldaNo.Languages;

namespace VeldaNo;

public partial class WizardPage : ContentPage
{
    /// <summary>
    /// Resolved once when the type is initialised; every session appends to the same file, so the
    /// log keeps growing across visits to the page.
    /// </summary>
    internal static readonly string LogFilePath = ResolveLogFilePath();

    /// <summary>
    /// Resolved from the app's service container in the constructor; every scan, connect, release
    /// and settings call in this page goes through it.
    /// </summary>
    private readonly IConfigurator configurator;
    private readonly bool debugMode;

    /// <summary>
    /// One client for the reachability GET, the credential POST and status polling; a request that
    /// exceeds the 10 s timeout surfaces as TaskCanceledException, which the catch blocks log as
    /// TIMEOUT.
    /// </summary>
    private readonly HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly WizardContext ctx = new();

    private Step currentStep = Step.ScanningHome;
    /// <summary>
    /// Latest scan result; StartScanIotAsync reuses it when it already contains device networks, so
    /// a home scan that happened to see the device avoids a second scan.
    /// </summary>
    private List<WifiNetwork> _lastScan = new();
    /// <summary>
    /// Replaced on every OnAppearing and cancelled in OnDisappearing; code checks it after awaits
    /// so that no alert or navigation is started for a page that has already gone.
    /// </summary>
    private CancellationTokenSource _pageCts   = new();
    /// <summary>
    /// Cancels the 5-second auto-select countdown; a new source is created whenever a new countdown
    /// starts, because a cancelled source cannot be reused.
    /// </summary>
    private CancellationTokenSource _autoSelectCts = new();
    /// <summary>
    /// Set when the user was warned about mobile data; NavigateToSuccessAsync then reminds them to
    /// switch it back on.
    /// </summary>
    private bool cellularWasActive;
    /// <summary>
    /// Set by SendHomeCredentialsAsync when the POST failed with a dropped-connection pattern; the
    /// POST then counts as delivered and status polling is skipped. Reset at the start of every
    /// ConnectIotAsync.
    /// </summary>
    private bool _postStreamBroke;
    /// <summary>True once the POST has been delivered (stream may have broken after — that's normal)</summary>
    private bool _postSent;
    private int  _iotConnectAttempts;
    /// <summary>Track if IoT cache was used</summary>
    private bool _iotFromCache;
    /// <summary>
    /// Values follow the wizard's order; the Select and Credentials values decide what
    /// NetworkList_SelectionChanged, ConnectBtn_Clicked and ScanAgain_Clicked do.
    /// </summary>
    private enum Step
    {
        ScanningHome,
        SelectHome,
        HomeCredentials,
        ConnectingHome,
        ScanningIot,
        SelectIot,
        IotCredentials,
        ConnectingIot,
        SendingConfig,
        Monitoring
    }

    /// <summary>
    /// In debug mode the debug panel is shown and Log also mirrors every line into it.
    /// </summary>
    public WizardPage(bool debugMode = false)
    {
        InitializeComponent();
        configurator = IPlatformApplication.Current!.Services.GetRequiredService<IConfigurator>();
        this.debugMode  = debugMode;
        DebugPanel.IsVisible = debugMode;
    }

    #region Logging

    private static string ResolveLogFilePath()
        => Path.Combine(FileSystem.AppDataDirectory, "SybefenConnectWizard.txt");

    /// <summary>
    /// Every line is time-stamped and appended to the log file, and write errors are swallowed so
    /// logging can never stop the wizard. Only in debug mode is the line also added to DebugLog;
    /// the scroll to the bottom is posted to the main thread.
    /// </summary>
    private void Log(string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        try { File.AppendAllText(LogFilePath, line + "\n"); } catch { }
        if (!debugMode) return;
        DebugLog.Text = string.IsNullOrEmpty(DebugLog.Text)
            ? line
            : DebugLog.Text + "\n" + line;
        MainThread.BeginInvokeOnMainThread(async () =>
            await DebugScroll.ScrollToAsync(0, DebugLog.Height, false));
    }

    #endregion

    #region Lifecycle

    /// <summary>
    /// A fresh token source is needed on each appearance because OnDisappearing cancelled the old
    /// one. The home scan is started without being awaited, so OnAppearing returns at once.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Append a session separator to the persistent log
        try { File.AppendAllText(LogFilePath, $"\n=== Session {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===\n"); } catch { }
        _pageCts = new CancellationTokenSource();
        StartScanHomeAsync(); // fire-and-forget
    }

    /// <summary>
    /// Cancelling _pageCts ends pending delays, the countdown and the monitoring loop; releasing
    /// drops any Wi-Fi binding the configurator is still holding.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _pageCts.Cancel();
        configurator.ReleaseWifiConnection();
    }

    private async void Cancel_Clicked(object sender, EventArgs e)
    {
        configurator.ReleaseWifiConnection();
        await Navigation.PopAsync();
    }

    #endregion

    #region Scanning

    /// <summary>
    /// If Wi-Fi is off, the user is offered the settings screen and the scan stops; it only resumes
    /// through Scan Again or the next appearance.
    /// </summary>
    private async Task StartScanHomeAsync()
    {
        if (!configurator.IsWifiEnabled())
        {
            if (_pageCts.IsCancellationRequested) return;
            if (await DisplayAlert(AppResources.Warning, AppResources.WifiDisabledMessage,
                                   AppResources.OpenSettings, AppResources.Cancel))
                configurator.OpenWifiSettings();
            return;
        }

        Log("Scanning for home WiFi networks...");
        ShowBusy(AppResources.WizardScanningNetworks);
        currentStep = Step.ScanningHome;

        // Every home-scan result is marked non-IoT, even if the same objects are later reused as
        // device candidates.
        var networks = await configurator.ScanWifiNetworksAsync();
        // Home scan: all networks are non-IoT
        networks.ForEach(n => n.IsIot = false);

        // Kept so that the device step can reuse it without scanning again.
        _lastScan = networks;
        Log($"Scan complete. Found {networks.Count} network(s): {string.Join(", ", networks.Select(n => n.DisplayName))}");

        ShowNetworkList(networks, isIot: false);
    }

    /// <summary>
    /// forceRescan skips the cached scan; it is passed after a failed connect to an open device
    /// network and from Scan Again.
    /// </summary>
    private async Task StartScanIotAsync(bool forceRescan = false)
    {
        if (!configurator.IsWifiEnabled())
        {
            if (_pageCts.IsCancellationRequested) return;
            if (await DisplayAlert(AppResources.Warning, AppResources.WifiDisabledMessage,
                                   AppResources.OpenSettings, AppResources.Cancel))
                configurator.OpenWifiSettings();
            return;
        }

        currentStep = Step.ScanningIot;

        List<WifiNetwork> iotNetworks;

        _iotFromCache = false;
        // Cache path: if the last scan already contains device networks they are shown at once.
        // Otherwise null marks that a fresh scan is needed, which the check below acts on.
        if (!forceRescan && _lastScan.Count > 0)
        {
            iotNetworks = FilterIotNetworks(_lastScan);
            if (iotNetworks.Count > 0)
            {
                _iotFromCache = true;
                Log("Using cached scan: " + string.Join(", ", iotNetworks.Select(n => n.DisplayName)));
            }
            else
            {
                iotNetworks = null!;
            }
        }
        else
        {
            iotNetworks = null!;
        }

        if (iotNetworks == null)
        {
            Log("Scanning for IoT devices...");
            ShowBusy(AppResources.WizardScanningIot);

            var networks = await configurator.ScanWifiNetworksAsync();
            _lastScan = networks;
            Log($"Scan complete. Found {networks.Count} network(s): {string.Join(", ", networks.Select(n => n.DisplayName))}");

            iotNetworks = FilterIotNetworks(networks);
            Log("IoT networks after filter: " + string.Join(", ", iotNetworks.Select(n => n.DisplayName)));
        }

        ShowNetworkList(iotNetworks, isIot: true);
    }

    /// <summary>
    /// Keeps networks whose SSID starts with one of three prefixes, ignoring case. The same
    /// WifiNetwork objects are flagged, so the matching entries inside _lastScan also end up with
    /// IsIot set to true.
    /// </summary>
    private static List<WifiNetwork> FilterIotNetworks(List<WifiNetwork> networks)
    {
        var iot = networks
            .Where(n => n.SSID.StartsWith("Sybefen",  StringComparison.OrdinalIgnoreCase)
                     || n.SSID.StartsWith("LorlaBex", StringComparison.OrdinalIgnoreCase)
                     || n.SSID.StartsWith("ESP",     StringComparison.OrdinalIgnoreCase))
            .ToList();
        // IoT scan: all filtered networks are IoT, regardless of what the OS flags say
        iot.ForEach(n => n.IsIot = true);
        return iot;
    }

    /// <summary>
    /// Switches to the matching Select step before showing the list, so the selection handler knows
    /// whether a tap picks the home network or the device.
    /// </summary>
    private void ShowNetworkList(List<WifiNetwork> networks, bool isIot)
    {
        currentStep = isIot ? Step.SelectIot : Step.SelectHome;

        HideAll();
        NetworkListSection.IsVisible = true;

        NetworkListTitle.Text     = isIot ? AppResources.WizardSelectIotDevice : AppResources.WizardSelectHomeNetwork;
        NetworkListHint.IsVisible = !isIot; // 2.4 GHz hint only for home step

        // An empty result shows a message and returns before the countdown logic below runs.
        if (networks.Count == 0)
        {
            NetworkList.IsVisible       = false;
            NetworkListEmpty.IsVisible  = true;
            NetworkListEmpty.Text       = isIot ? AppResources.WizardNoIotFound : AppResources.WizardNoNetworksFound;
            return;
        }
        else
        {
            NetworkList.IsVisible      = true;
            NetworkListEmpty.IsVisible = false;
            NetworkList.ItemsSource    = networks;
        }

        // Cancel any previous auto-select countdown, start a new one for IoT
        _autoSelectCts.Cancel();
        // Auto-select only when exactly one open device network was found; several candidates or a
        // password-protected one wait for the user's choice.
        if (isIot && networks.Count == 1 && !networks[0].RequiresPassword)
        {
            _autoSelectCts = new CancellationTokenSource();
            _ = AutoSelectIotDeviceAsync(networks[0]);
        }
    }

    /// <summary>
    /// Clearing SelectedItem raises this event again with an empty selection, which the pattern
    /// check at the top ignores; it also lets the same row be tapped again later.
    /// </summary>
    private async void NetworkList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not WifiNetwork selected)
            return;

        ((CollectionView)sender).SelectedItem = null; // clear visual selection

        // Open home networks connect at once with an empty password; secured ones go to the
        // password screen first.
        if (currentStep == Step.SelectHome)
        {
            ctx.HomeSSID = selected.SSID;
            Log("Home network selected: " + selected.DisplayName);
            if (!selected.RequiresPassword)
            {
                ctx.HomePassword = string.Empty;
                ConnectHomeAsync(); // fire-and-forget
            }
            else
            {
                ShowCredentials(selected.SSID, isIot: false);
            }
        }
        else if (currentStep == Step.SelectIot)
        {
            // A manual pick stops the countdown so the same device is not selected a second time.
            _autoSelectCts.Cancel();
            await SelectIotNetwork(selected);
        }
    }

    /// <summary>
    /// Resets per-device state before connecting: _postSent is cleared so the newly chosen device
    /// gets the POST, and the network type is derived from the SSID prefix.
    /// </summary>
    private async Task SelectIotNetwork(WifiNetwork network)
    {
        var ssid = network.SSID;
        _iotConnectAttempts      = 0;
        _postSent                = false;
        cellularWasActive        = false;
        ctx.IotSSID              = ssid;
        ctx.IotNetworkType       = DetectNetworkType(ssid);
        ctx.IotRequiresPassword  = network.RequiresPassword;

        Log("IoT network selected: " + network.DisplayName);

        if (!network.RequiresPassword)
        {
            ctx.IotPassword = string.Empty;
            await ConnectIotAsync();
        }
        else
        {
            ShowCredentials(ssid, isIot: true);
        }
    }

    /// <summary>
    /// Shows 5 down to 1 in the title, one second per step. Each delay is tied to both the
    /// auto-select and page tokens, so either one cancels the countdown and restores the plain
    /// title. The step check afterwards skips the selection if the user has already moved on.
    /// </summary>
    private async Task AutoSelectIotDeviceAsync(WifiNetwork network)
    {
        var baseTitle = AppResources.WizardSelectIotDevice;
        try
        {
            for (int sec = 5; sec >= 1; sec--)
            {
                NetworkListTitle.Text = $"{baseTitle} ({sec})";
                // A new linked source for every second, disposed at the end of that iteration by
                // the using declaration.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(_autoSelectCts.Token, _pageCts.Token);
                await Task.Delay(1000, linked.Token);
            }
        }
        catch (OperationCanceledException)
        {
            NetworkListTitle.Text = baseTitle; // restore on cancel
            return;
        }

        if (currentStep != Step.SelectIot) return;
        Log("Auto-selecting IoT device: " + network.DisplayName);
        await SelectIotNetwork(network);
    }

    #endregion

    #region Credentials UI

    /// <summary>
    /// The password field is cleared each time, so after a failed connect the user types the
    /// password again.
    /// </summary>
    private void ShowCredentials(string ssid, bool isIot)
    {
        currentStep = isIot ? Step.IotCredentials : Step.HomeCredentials;

        HideAll();
        CredentialsSection.IsVisible = true;

        CredentialsTitle.Text = isIot ? AppResources.WizardSelectIotDevice : AppResources.WizardSelectHomeNetwork;
        CredentialsSsid.Text  = ssid;
        PasswordEntry.Text    = string.Empty;
    }

    /// <summary>
    /// Also reached through PasswordEntry_Completed. The password is trimmed, so leading or
    /// trailing spaces are never sent; the step decides whether it belongs to the home network or
    /// the device.
    /// </summary>
    private async void ConnectBtn_Clicked(object sender, EventArgs e)
    {
        var password = PasswordEntry.Text?.Trim() ?? string.Empty;

        if (currentStep == Step.HomeCredentials)
        {
            ctx.HomePassword = password;
            await ConnectHomeAsync();
        }
        else if (currentStep == Step.IotCredentials)
        {
            ctx.IotPassword = password;
            await ConnectIotAsync();
        }
    }

    #endregion

    #region Connection Logic

    /// <summary>
    /// Joins the home network with keepConnection true and a 30 s limit. On failure it shows an
    /// alert and returns to the password screen. On success it stores SSID and password under fixed
    /// SecureStorage keys, releases the binding, waits 5 s on the busy screen and starts the device
    /// scan.
    /// </summary>
    private async Task ConnectHomeAsync()
    {
        currentStep = Step.ConnectingHome;
        Log("Connecting to home WiFi: " + ctx.HomeSSID);

        ShowBusy(AppResources.Connecting + "\n" + ctx.HomeSSID);

        bool success;
        try
        {
            // This 30 s window is not linked to the page token; the page check after the result
            // stops the alert once the page is gone.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            success = await configurator.ConnectToWifiAsync(ctx.HomeSSID, ctx.HomePassword, keepConnection: true, token: timeoutCts.Token);
        }
        catch (OperationCanceledException)
        {
            Log("Home WiFi connection timed out (30s).");
            success = false;
        }
        catch (Exception ex)
        {
            Log("Home WiFi connect exception: " + ex);
            success = false;
        }

        Log("Home WiFi result: " + (success ? "SUCCESS" : "FAILED"));

        if (!success)
        {
            if (_pageCts.IsCancellationRequested) return;
            await DisplayAlert(AppResources.Problem, AppResources.WizardConnectFailed, AppResources.OK);
            ShowCredentials(ctx.HomeSSID, isIot: false);
            return;
        }

        // Persist home credentials for reconnect phase
        await SecureStorage.Default.SetAsync("wizard_home_ssid", ctx.HomeSSID);
        await SecureStorage.Default.SetAsync("wizard_home_password", ctx.HomePassword);
        Log("Home credentials saved to secure storage.");

        // Release home WiFi — no more keepConnection when advancing to IoT
        configurator.ReleaseWifiConnection();
        Log("Home WiFi released — waiting for system to stabilize.");

        // Show searching screen immediately, then wait 5s DNS/WLAN stabilisation.
        // Page stays on searching screen — no connection attempt yet.
        ShowBusy(AppResources.WizardScanningIot);
        // The 5 s pause can be cancelled by leaving the page, which also stops the device scan
        // from starting.
        try { await Task.Delay(TimeSpan.FromSeconds(5), _pageCts.Token); }
        catch (OperationCanceledException) { return; }

        // After stabilisation: scan, then auto-select logic in ShowNetworkList
        await StartScanIotAsync();
    }

    /// <summary>
    /// Joins the device network within 30 s, also cancelled by the page token. globalToken is null
    /// on the first attempt, which starts a new 3-minute budget. Reconnects from
    /// SendConfigAndMonitorAsync pass their token along, so retries share the budget instead of
    /// restarting it.
    /// </summary>
    private async Task ConnectIotAsync(CancellationToken? globalToken = null)
    {
        var ssid        = ctx.IotSSID;
        var pass        = ctx.IotPassword;
        var requiresPwd = ctx.IotRequiresPassword;

        currentStep = Step.ConnectingIot;
        _postStreamBroke  = false;

        if (_pageCts.IsCancellationRequested) return;
        Log("Connecting to IoT SSID: " + ssid);
        ShowBusy(AppResources.Connecting + "\n" + ssid);

        bool success;
        try
        {
            // 30s to establish WiFi; independent of post-connection monitoring
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(_pageCts.Token);
            connectCts.CancelAfter(TimeSpan.FromSeconds(30));
            success = await configurator.ConnectToWifiAsync(ssid, pass, keepConnection: false, token: connectCts.Token);
        }
        catch (OperationCanceledException)
        {
            Log("IoT connection timed out (30s).");
            success = false;
        }
        catch (Exception ex)
        {
            Log("Exception during WiFi connect: " + ex);
            success = false;
        }

        Log("IoT WiFi connect result: " + (success ? "SUCCESS" : "FAILED"));

        if (success)
        {
            Log("IoT connection established successfully.");

            // Global 3-minute timeout — independent of the 30s WiFi connect window; a reconnect keeps the running one
            using var globalCts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            if (globalToken == null) Log("Global 3-minute timeout started.");
            await SendConfigAndMonitorAsync(globalToken ?? globalCts.Token);
        }
        else
        {
            if (_pageCts.IsCancellationRequested) return;

            // A secured device network goes back to the password screen; an open one goes back to
            // a forced rescan, since there is no password to retype.
            if (requiresPwd)
            {
                await DisplayAlert(AppResources.Problem, AppResources.WizardConnectFailed, AppResources.OK);
                ShowCredentials(ssid, isIot: true);
                return;
            }

            await DisplayAlert(AppResources.Problem, AppResources.WizardConnectFailed, AppResources.OK);
            if (_pageCts.IsCancellationRequested) return;
            Log("Open-network IoT connect failed — returning to IoT scan.");
            await StartScanIotAsync(forceRescan: true);
        }
    }

    /// <summary>
    /// First checks that the device answers. If it does not and mobile data is on, the user is
    /// warned and the code still goes on to the POST. If mobile data is off and time remains, it
    /// reconnects to the device network and starts again. If the budget has run out, the timeout
    /// alert is shown.
    /// </summary>
    private async Task SendConfigAndMonitorAsync(CancellationToken globalToken)
    {
        currentStep = Step.SendingConfig;
        ShowBusy(AppResources.WizardSendingConfig);

        // Validate network binding via test GET before using HTTP client
        if (!await TryFetchDeviceInfoAsync())
        {
            if (_pageCts.IsCancellationRequested) return;
            if (configurator.IsCellularDataEnabled())
            {
                Log("Device unreachable + cellular data ON → alerting user.");
                cellularWasActive = true;
                if (await DisplayAlert(AppResources.Problem, AppResources.CellularDataWarning,
                                       AppResources.OpenSettings, AppResources.Cancel))
                    configurator.OpenCellularSettings();
            }
            else if (!globalToken.IsCancellationRequested)
            {
                Log("Device unreachable after 7s — network binding likely broken, reconnecting IoT...");
                await ConnectIotAsync(globalToken);
                return;
            }
        }

        if (globalToken.IsCancellationRequested)
        {
            await HandleGlobalTimeoutAsync();
            return;
        }

        // POST: 3 attempts with 10s gap
        if (!_postSent)
        {
            bool postOk = false;
            // Up to 3 attempts with 10 s between them. With the 10 s client timeout, the worst
            // case is about 3 × 10 + 2 × 10 = 50 s. The loop stops early on success, on a broken
            // stream, or when the budget expires.
            for (int attempt = 1; attempt <= 3 && !postOk; attempt++)
            {
                if (attempt > 1)
                {
                    Log($"POST attempt {attempt}/3 — waiting 10s before retry...");
                    ShowBusy(AppResources.Retry);
                    try { await Task.Delay(10000, _pageCts.Token); }
                    catch (OperationCanceledException) { return; }
                }

                postOk = await SendHomeCredentialsAsync();
                if (postOk) _postSent = true;
                if (!postOk) Log($"POST attempt {attempt}/3 failed.");
                // A broken stream already returned true, so leaving the loop here sends the flow
                // to the completion branch below.
                if (_postStreamBroke) break;
                if (globalToken.IsCancellationRequested) { await HandleGlobalTimeoutAsync(); return; }
            }

            // A broken stream goes straight to the completion page after an alert about the LED
            // colour; no status polling takes place.
            if (_postStreamBroke)
            {
                // Stream broke after sending all bytes — credentials almost certainly delivered
                Log("POST stream broke after transmission — credentials likely applied — navigating to completion.");
                if (_pageCts.IsCancellationRequested) return;
                await DisplayAlert(AppResources.Status, AppResources.WizardCheckLedBlue, AppResources.OK);
                await NavigateToSuccessAsync();
                return;
            }
            else if (!postOk)
            {
                Log("All POST attempts failed — reconnecting IoT to retry...");
                try { await Task.Delay(2000, _pageCts.Token); }
                catch (OperationCanceledException) { return; }
                await ConnectIotAsync(globalToken);
                return;
            }
        }
        else
        {
            Log("POST already sent — skipping to GET monitoring.");
        }

        await MonitorIotStatusAsync(globalToken);
    }

    /// <summary>
    /// Lowercases the full exception text, including inner exceptions and stack trace, and looks
    /// for fixed fragments; any match is taken to mean the request body went out before the
    /// connection closed.
    /// </summary>
    private bool IsLikelyPostSentButConnectionDropped(Exception ex)
    {
        var text = ex.ToString().ToLowerInvariant();
        return text.Contains("stream_copy")
            || text.Contains("unexpected end")
            || text.Contains("connection reset")
            || text.Contains("socket closed")
            || text.Contains("network connection was lost")
            || text.Contains("nsurlerrordomain")
            || text.Contains("-1005")
            || text.Contains("response ended prematurely");
    }

    /// <summary>
    /// Sends ssid, passwd and savewifi as a form body; only the SSID is logged. Returns true for a
    /// 2xx status or a dropped-connection pattern. The pattern check comes before the timeout
    /// check, so a timeout whose text matches also counts as delivered.
    /// </summary>
    private async Task<bool> SendHomeCredentialsAsync()
    {
        var url  = DeviceUtils.ModuleUrl;
        var form = new Dictionary<string, string>
        {
            { "ssid",     ctx.HomeSSID },
            { "passwd",   ctx.HomePassword },
            { "savewifi", "savewifi" }
        };

        Log("POST preparing: " + url);
        Log("POST credentials: ssid=" + ctx.HomeSSID);

        try
        {
            using var content = new FormUrlEncodedContent(form);
            Log("POST sending...");
            var response = await httpClient.PostAsync(url, content);
            Log($"POST response received: {(int)response.StatusCode} {response.StatusCode}");
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Walks down to the innermost exception, for the log only.
            var root = ex;
            while (root.InnerException != null) root = root.InnerException;

            Log("POST exception: " + ex.GetType().Name + ": " + ex.Message);
            Log("Root cause: " + root.GetType().Name + ": " + root.Message);

            if (IsLikelyPostSentButConnectionDropped(ex))
            {
                Log("POST likely delivered — connection dropped by device (expected during reboot).");
                _postStreamBroke = true;
                return true;
            }

            if (ex is TaskCanceledException)
            {
                Log($"TIMEOUT: POST timed out ({httpClient.Timeout.TotalSeconds}s).");
                return false;
            }

            if (ex is HttpRequestException httpEx)
            {
                Log("HTTP error: " + httpEx.Message);
                return false;
            }

            Log("POST failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Same approach as IsLikelyPostSentButConnectionDropped, but any text containing "stream"
    /// matches, and the premature-end fragment is not in its list.
    /// </summary>
    private bool IsLikelyConnectionDropped(Exception ex)
    {
        var text = ex.ToString().ToLowerInvariant();
        return text.Contains("stream")
            || text.Contains("connection reset")
            || text.Contains("unexpected end")
            || text.Contains("socket closed")
            || text.Contains("network connection was lost")
            || text.Contains("nsurlerrordomain")
            || text.Contains("-1005");
    }

    /// <summary>
    /// Polls the device status page until it reports CONNECTED, an error, or the global timeout expires.
    /// After 10s without a response (20s once headers arrive) the IoT WiFi is reconnected and polling resumes.
    /// </summary>
    private async Task MonitorIotStatusAsync(CancellationToken globalToken)
    {
        currentStep = Step.Monitoring;
        HideAll();
        StatusSection.IsVisible = true;
        StatusIndicator.IsRunning = true;
        ReconnectBtn.IsVisible = false;
        StatusLabel.Text = AppResources.Connecting;

        // Polling only starts after a 5 s pause, which can be cancelled by leaving the page.
        Log("Waiting 5s for device to switch channels...");
        try { await Task.Delay(TimeSpan.FromSeconds(5), _pageCts.Token); }
        catch (OperationCanceledException) { return; }
        Log("5s wait done — starting monitoring loop.");

        // Each outer pass opens a fresh 10 s inactivity window, and the inner loop polls every 5 s
        // until it closes. When it closes the device network is rejoined and a new pass begins,
        // until success, an error status, the budget or the page ends it.
        while (!globalToken.IsCancellationRequested && !_pageCts.IsCancellationRequested)
        {
            using var inactivityCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

            while (!inactivityCts.IsCancellationRequested &&
                   !globalToken.IsCancellationRequested   &&
                   !_pageCts.IsCancellationRequested)
            {
                Log("GET 192.168.4.1/cmd_do=wifi...");

                try
                {
                    // ResponseHeadersRead returns as soon as headers arrive, so the inactivity
                    // window can be extended before the possibly slow body is read.
                    using var response = await httpClient.GetAsync(DeviceUtils.ModuleUrl,
                                                                   HttpCompletionOption.ResponseHeadersRead);
                    Log($"Response: {(int)response.StatusCode} {response.StatusCode}");

                    if (response.IsSuccessStatusCode)
                    {
                        // CancelAfter restarts the timer from now: headers at 8 s into the window
                        // move its end to 28 s. Each successful response extends it in the same
                        // way.
                        inactivityCts.CancelAfter(TimeSpan.FromSeconds(20));
                        Log("Inactivity timer reset (headers received).");

                        string body;
                        try
                        {
                            body = await response.Content.ReadAsStringAsync();
                        }
                        catch (Exception readEx)
                        {
                            LogFullException("GET body read failed", readEx);
                            Log("Header received but body failed → exiting polling for reconnect.");
                            // Leaving the inner loop here moves on to rejoining the device
                            // network.
                            break;
                        }

                        var deviceStatus = DeviceUtils.DetectDeviceStatus(body);
                        Log($"Status: {deviceStatus}");

                        // Connecting and Wait keep polling, Connected finishes the wizard, and any
                        // other status shows its message and ends monitoring on the status screen.
                        if (deviceStatus == DeviceStatus.Connecting || deviceStatus == DeviceStatus.Wait)
                        {
                            StatusLabel.Text = AppResources.Connecting;
                        }
                        else if (deviceStatus == DeviceStatus.Connected)
                        {
                            Log("Device reports CONNECTED → success.");
                            await NavigateToSuccessAsync();
                            return;
                        }
                        else
                        {
                            Log($"Device error: {deviceStatus}");
                            await DisplayAlert(AppResources.Problem, GetStatusMessage(deviceStatus), AppResources.OK);
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failed GETs are only logged while the window keeps running. Because a single
                    // request can take up to 10 s, one hung request can use up the whole first
                    // window.
                    LogFullException("GET request failed", ex);
                }

                // Wait before next poll
                try
                {
                    // Tied to the inactivity window as well, so a closing window ends the 5 s wait
                    // at once instead of after it.
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                        globalToken,
                        inactivityCts.Token,
                        _pageCts.Token);

                    await Task.Delay(TimeSpan.FromSeconds(5), linked.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            // Leaving the page stops silently; an expired budget shows the timeout alert instead
            // of trying to reconnect.
            if (_pageCts.IsCancellationRequested)
                break;

            if (globalToken.IsCancellationRequested)
            {
                await HandleGlobalTimeoutAsync();
                break;
            }

            Log("Polling stopped — performing WiFi scan.");
            Log("IoT Try to reconnect...");

            var reconnectOk = false;
            // The rejoin gets 30 s, cut short by the budget or by leaving the page; the log
            // message tells these cases apart.
            using var reconnectCts = CancellationTokenSource.CreateLinkedTokenSource(globalToken, _pageCts.Token);
            reconnectCts.CancelAfter(TimeSpan.FromSeconds(30));

            try
            {
                reconnectOk = await configurator.ConnectToWifiAsync(
                    ctx.IotSSID, ctx.IotPassword,
                    keepConnection: false,
                    token: reconnectCts.Token);
            }
            catch (OperationCanceledException)
            {
                Log(globalToken.IsCancellationRequested || _pageCts.IsCancellationRequested
                    ? "Reconnect canceled by global/page token."
                    : "Reconnect timed out after 30 seconds.");
                reconnectOk = false;
            }
            catch (Exception ex)
            {
                // Any other exception leaves reconnectOk false, so it ends like a failed rejoin.
                Log("Reconnect exception: " + ex.Message);
            }

            // A device network that can no longer be joined is treated as likely success: the user
            // is asked to check the LED and the completion page opens.
            if (!reconnectOk)
            {
                Log("Reconnect FAILED → Maybe Device is done, check LED");
                await DisplayAlert(AppResources.Status, AppResources.WizardCheckLedBlue, AppResources.OK);
                await NavigateToSuccessAsync();
                break;
            }

            Log("Reconnect SUCCESS → resuming monitoring...");

            // A short pause after rejoining, then the outer loop starts a new 10 s window.
            try { await Task.Delay(TimeSpan.FromSeconds(3), _pageCts.Token); }
            catch (OperationCanceledException) { break; }
        }
    }
    
    /// <summary>
    /// Calls ConnectIotAsync without a token, so a new 3-minute budget starts; _postSent is left as
    /// it was.
    /// </summary>
    private async void Reconnect_Clicked(object sender, EventArgs e)
    {
        _iotConnectAttempts = 0;
        await ConnectIotAsync();
    }

    private async void CancelReconnect_Clicked(object sender, EventArgs e)
    {
        configurator.ReleaseWifiConnection();
        await Navigation.PopAsync();
    }

    #endregion

    #region Misc UI

    private void PasswordEntry_Completed(object sender, EventArgs e)
        => ConnectBtn_Clicked(sender, e);

    /// <summary>
    /// Swaps the button between two icon-font glyphs to match whether the password is currently
    /// masked.
    /// </summary>
    private void TogglePassword_Clicked(object sender, EventArgs e)
    {
        PasswordEntry.IsPassword = !PasswordEntry.IsPassword;
        TogglePasswordBtn.Text = PasswordEntry.IsPassword ? "\uF06E" : "\uF070";
    }

    /// <summary>
    /// The old countdown source is cancelled, disposed and replaced. During the home steps the home
    /// scan runs again; in every other step the device scan runs with forceRescan.
    /// </summary>
    private async void ScanAgain_Clicked(object sender, EventArgs e)
    {
        // Cancel any running auto-select countdown
        _autoSelectCts.Cancel();
        _autoSelectCts.Dispose();
        _autoSelectCts = new CancellationTokenSource();
        if (currentStep == Step.SelectHome || currentStep == Step.ScanningHome)
            await StartScanHomeAsync();
        else
            await StartScanIotAsync(forceRescan: true);
    }

    #endregion

    #region Helpers

    /// <summary>
    /// The four sections are shown one at a time; every Show method calls this first.
    /// </summary>
    private void HideAll()
    {
        BusySection.IsVisible        = false;
        NetworkListSection.IsVisible = false;
        CredentialsSection.IsVisible = false;
        StatusSection.IsVisible      = false;
    }

    private void ShowBusy(string message)
    {
        HideAll();
        BusySection.IsVisible = true;
        BusyLabel.Text        = message;
    }

    /// <summary>
    /// Up to 3 GETs with 2 s between them, each limited by the 10 s client timeout, so about 34 s
    /// at worst. A non-success status counts as a failed attempt. On success the device name is
    /// parsed from the body and stored in ctx for the completion page.
    /// </summary>
    private async Task<bool> TryFetchDeviceInfoAsync()
    {
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                Log($"GET 192.168.4.1/cmd_do=wifi (attempt {attempt}/3)...");
                var response = await httpClient.GetAsync(DeviceUtils.ModuleUrl);
                Log($"GET response: {(int)response.StatusCode} {response.StatusCode}");
                if (response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync();
                    Log("GET body: " + body.Replace("\n", " ").Trim());
                    ctx.IotDeviceName = DetectDeviceName(body);
                    Log("Device name: '" + ctx.IotDeviceName + "'");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log(ex is TaskCanceledException
                    ? $"TIMEOUT: GET device info timed out ({httpClient.Timeout.TotalSeconds}s)."
                    : "GET error: " + ex.Message);
            }

            if (attempt < 3)
            {
                try { await Task.Delay(2000, _pageCts.Token); }
                catch (OperationCanceledException) { return false; }
            }
        }
        return false;
    }

    /// <summary>
    /// Releases the Wi-Fi binding before pushing the completion page and shows the mobile-data
    /// reminder if a warning was given earlier. The device name passed on may be empty.
    /// </summary>
    private async Task NavigateToSuccessAsync()
    {
        if (_pageCts.IsCancellationRequested) return;
        configurator.ReleaseWifiConnection();
        if (cellularWasActive)
        {
            Log("Alerting user to restore mobile data.");
            await DisplayAlert(AppResources.Status, AppResources.WizardMobileDataRestore, AppResources.OK);
        }
        await Navigation.PushAsync(new CompletionPage(new ConfigurationContext { DeviceName = ctx.IotDeviceName }));
    }

    /// <summary>
    /// Releases the Wi-Fi binding and shows an alert, but does not navigate; the user stays on the
    /// current screen.
    /// </summary>
    private async Task HandleGlobalTimeoutAsync()
    {
        if (_pageCts.IsCancellationRequested) return;
        Log("Global 3-minute timeout expired — aborting.");
        configurator.ReleaseWifiConnection();
        await DisplayAlert(AppResources.Problem, AppResources.InfiniteConnecting, AppResources.OK);
    }

    /// <summary>
    /// Order matters: the case-sensitive all-uppercase prefix is tested before the case-insensitive
    /// check on the same letters, which would otherwise match it too.
    /// </summary>
    private static NetworkType DetectNetworkType(string ssid)
    {
        if (ssid.StartsWith("LorlaBex",  StringComparison.OrdinalIgnoreCase)) return NetworkType.LorlaBex;
        if (ssid.StartsWith("SYBEFEN",   StringComparison.Ordinal))           return NetworkType.ProxelXXX;
        if (ssid.StartsWith("Sybefen",   StringComparison.OrdinalIgnoreCase)) return NetworkType.Proxel;
        return NetworkType.Unknown;
    }

    /// <summary>
    /// For each prefix in turn, takes its first occurrence and cuts at the nearer of the next
    /// '&lt;' or space. If only one of them is found, Math.Max picks it; if neither is found, stop
    /// is -1 and the prefix is skipped. Example: a prefix followed by 7F3A&lt;/td&gt; yields the
    /// prefix plus 7F3A.
    /// </summary>
    private static string DetectDeviceName(string body)
    {
        foreach (var prefix in new[] { "LorlaBex-", "SYBEFEN-", "Sybefen-" })
        {
            var idx = body.IndexOf(prefix);
            if (idx == -1) continue;
            var end = body.IndexOf('<', idx);
            var sp  = body.IndexOf(' ', idx);
            var stop = end >= 0 && sp >= 0 ? Math.Min(end, sp) : Math.Max(end, sp);
            if (stop > idx) return body[idx..stop];
        }
        return string.Empty;
    }

    /// <summary>
    /// Logs the outer exception, then each inner one numbered by depth from 1, so the whole chain
    /// appears in the log.
    /// </summary>
    private void LogFullException(string prefix, Exception ex)
    {
        Log($"{prefix}: {ex.GetType().Name}: {ex.Message}");
        var inner = ex.InnerException;
        int depth = 1;
        while (inner != null) { Log($"  Inner[{depth}]: {inner.GetType().Name}: {inner.Message}"); inner = inner.InnerException; depth++; }
    }

    /// <summary>
    /// Maps each error status to its localized message; any status not listed falls back to the
    /// generic device-issue text.
    /// </summary>
    private static string GetStatusMessage(DeviceStatus status) => status switch
    {
        DeviceStatus.Idle             => AppResources.Idle,
        DeviceStatus.WrongPassword    => AppResources.WrongPassword,
        DeviceStatus.NoAPFound        => AppResources.NoAPFound,
        DeviceStatus.NotInStationMode => AppResources.NotInStationMode,
        DeviceStatus.Failed           => AppResources.FailedConnection,
        DeviceStatus.NotAvailable     => AppResources.NotAvailable,
        _                             => AppResources.DeviceIssue,
    };

    #endregion
}
