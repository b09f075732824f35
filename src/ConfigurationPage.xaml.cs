/*
 * Sends the Wi-Fi name and password from the form to the device as a form post, then polls the
 * device's status page until it reports a result, and ends with a completion page or an alert.
 * SaveNetwork_Clicked drives the flow: it hides the form and calls SaveConfiguration, and only
 * after a successful post does it mark the credentials as sent and start ProcessDeviceStatus.
 * Cancel and back both trip the shared cancellation source, which stops polling at its next wait,
 * and they reboot the device only while no credentials were sent.
 */
using System.Diagnostics;

namespace VeldaNo;

public partial class ConfigurationPage : ContentPage
{
    /// <summary>
    /// Shared by the post and every status poll, so the 5 s timeout bounds each request and the
    /// retry timing below.
    /// </summary>
    readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Replaced per network type when saving starts, so alerts from both the catch and the polling
    /// loop name the chosen network.
    /// </summary>
    string missingDeviceMessage = Languages.AppResources.MissingDevice;
    /// <summary>
    /// Set only after the device accepted the credentials; from then on, leaving the page no longer
    /// reboots the device.
    /// </summary>
    private bool _credentialsSent = false;
    CancellationTokenSource _cts = new CancellationTokenSource();

    public ConfigurationPage()
    {
        InitializeComponent();
    }


    async void Cancel_Clicked(object sender, EventArgs e)
    {
        // Cancelling first makes a running poll loop return at its next delay instead of pushing a
        // completion page after the user left.
        _cts.Cancel();
        if (_credentialsSent == false)
            DeviceUtils.RebootDevice();

        await Navigation.PopToRootAsync();
    }

    protected override bool OnBackButtonPressed()
    {
        _cts.Cancel();
        if (_credentialsSent == false)
            DeviceUtils.RebootDevice();

        // Returning true swallows the default back action, since navigation to the root is done
        // here instead.
        Navigation.PopToRootAsync();
        return true;
    }

    async void SaveNetwork_Clicked(object sender, EventArgs e)
    {
        configurationForm.IsVisible = false;
        activityStatus.IsVisible = true;
        activityIndicator.IsRunning = true;

        // The binding context must be a ConfigurationContext; any other type throws here, before
        // the try, leaving the form hidden.
        var config = (ConfigurationContext) BindingContext;

        missingDeviceMessage = GetMissingDeviceMessage(config.NetworkType);

        activityText.Text = Languages.AppResources.Configuring;

        try
        {
            // A non-success status code returns false, which restores the form without an alert;
            // only thrown errors reach the catch.
            if (await SaveConfiguration() == true)
            {
                _credentialsSent = true;
                await ProcessDeviceStatus(_cts.Token);
            }

        }
        catch
        {
            await DisplayAlert(Languages.AppResources.Problem, missingDeviceMessage, Languages.AppResources.OK);
        }
        finally
        {
            // Runs on every path, including cancellation and a pushed completion page.
            activityText.Text = "";
            activityIndicator.IsRunning = false;
            activityStatus.IsVisible = false;
            configurationForm.IsVisible = true;
        }
    }

    async Task<bool> SaveConfiguration()
    {
        var data = new Dictionary<string, string>{
            { "ssid", NetworkSSID.Text},     // SSID
            { "passwd", Password.Text},   // WiFi Password
            { "savewifi", "savewifi" } // Save all Settings
        };


        HttpResponseMessage response;

        try
        {
            response = await client.PostAsync(DeviceUtils.ModuleUrl, new FormUrlEncodedContent(data));
        }
        catch
        {
            // After a failed first post this waits 5 s and tries once more; an exception from the
            // second try reaches SaveNetwork_Clicked's alert.
            await Task.Delay(5000);
            response = await client.PostAsync(DeviceUtils.ModuleUrl, new FormUrlEncodedContent(data));
        }

        return response.IsSuccessStatusCode;
    }

    async Task ProcessDeviceStatus(CancellationToken ct = default)
    {

        // Connecting answers and failures both count as retries, and the loop runs while the count
        // is at most 3, so there are at most four polls. For example, four Connecting answers end
        // with the InfiniteConnecting alert.
        int retries = 0;
        bool hasFailedConnection = false;
        bool isStillConnecting = false;

        var nextWaitSpan = TimeSpan.FromSeconds(5);
        Stopwatch stopWatch = new Stopwatch();

        do {
            try
            {
                // Cancellation during the wait ends polling silently, with no alert.
                await Task.Delay(nextWaitSpan, ct);
            }
            catch (OperationCanceledException) 
            {
                return;
            }

            stopWatch.Start();

            try
            {
                var response = await client.GetAsync(DeviceUtils.ModuleUrl);


                if (response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync();

                    var status = DeviceUtils.DetectDeviceStatus(body);

                    nextWaitSpan = TimeSpan.FromSeconds(5);
                    // A successful answer resets the wait to 5 s and clears both flags, so only
                    // the last poll decides the final alert.
                    stopWatch.Reset(); 
                    hasFailedConnection = false;
                    isStillConnecting = false;

                    if (status == DeviceStatus.Connecting || status == DeviceStatus.Wait)
                    {
                        retries++;
                        isStillConnecting = true;

                        activityText.Text = Languages.AppResources.Connecting;

                        // In a do-while, continue still goes through the retries check.
                        continue; // Retry only if connecting otherwise break
                    }
                    else
                    {
                        if (status == DeviceStatus.Connected)
                        {
                            // Cancellation during the request stops a completion page from being
                            // pushed over a page the user left.
                            if (ct.IsCancellationRequested)
                                return;

                            var con = (ConfigurationContext)BindingContext;

                            await Navigation.PushAsync(new CompletionPage(new ConfigurationContext()
                            {
                                DeviceName = con.DeviceName
                            }));
                        }
                        else
                        {
                            await DisplayAlert(Languages.AppResources.Problem, GetStatusMessage(status), Languages.AppResources.OK);
                        }

                        // Any final status, good or bad, ends polling without further retries.
                        break;
                    }

                }
                else
                {
                    // An error answer counts as a failed try, as an unreachable device does
                    throw new HttpRequestException(null, null, response.StatusCode);
                }
            }
            catch 
            {
                retries++;
                hasFailedConnection = true;
                isStillConnecting = false;

                stopWatch.Stop();
                // Keeps failed polls about 20 s apart: a request that timed out after 5 s leaves
                // 15 s of wait.
                nextWaitSpan = TimeSpan.FromSeconds(20).Subtract(stopWatch.Elapsed);

                activityText.Text = Languages.AppResources.Retry;
                stopWatch.Reset();
            }
        } while (retries <= 3);
        
        if (ct.IsCancellationRequested)
            return;

        // Both flags describe only the last poll, so a failure followed by a connecting answer
        // reports the connecting case.
        if (hasFailedConnection)
        {
            await DisplayAlert(Languages.AppResources.Problem, missingDeviceMessage, Languages.AppResources.OK);
        } 
        else if (isStillConnecting)
        {
            await DisplayAlert(Languages.AppResources.Problem, Languages.AppResources.InfiniteConnecting, Languages.AppResources.OK);
        }
    }

    private string GetMissingDeviceMessage(NetworkType networkType)
    {
        return networkType switch
        {
            NetworkType.LorlaBex => Languages.AppResources.MissingDeviceLorlaBex,
            NetworkType.ProxelXXX => Languages.AppResources.MissingDeviceProxelXXX,
            NetworkType.Proxel => Languages.AppResources.MissingDeviceProxel,
            _ => Languages.AppResources.MissingDevice
        };
    }

    /// <summary>
    /// Any status not listed, including Connected, Connecting and Wait, maps to the generic device
    /// issue text.
    /// </summary>
    private string GetStatusMessage(DeviceStatus status)
    {
        return status switch
        {
            DeviceStatus.Idle => Languages.AppResources.Idle,
            DeviceStatus.WrongPassword => Languages.AppResources.WrongPassword,
            DeviceStatus.NoAPFound => Languages.AppResources.NoAPFound,
            DeviceStatus.NotInStationMode => Languages.AppResources.NotInStationMode,
            DeviceStatus.Failed => Languages.AppResources.FailedConnection,
            DeviceStatus.NotAvailable => Languages.AppResources.NotAvailable,
            _ => Languages.AppResources.DeviceIssue
        };
    }


    // Disable save button when password is too short (0 is ok for open networks)
    void Password_TextChanged(object sender, TextChangedEventArgs e)
    {
        SaveButton.IsEnabled = Password.Text.Length == 0 || Password.Text.Length >= 8;
    }

    void TogglePassword_Clicked(object sender, EventArgs e)
    {
        Password.IsPassword = !Password.IsPassword;
        TogglePasswordButton.Text = Password.IsPassword ? "\uf06e" : "\uf070"; // Switch between eye and eye-slash icons
    }
}
