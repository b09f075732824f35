/*
 * Lets the user confirm the phone can reach the module before continuing to network selection, and
 * offers shortcuts to Wi-Fi settings, a help page and the module's own web page. A "debug_mode"
 * preference is read when the page is built and written by the checkbox. The page reads it again
 * each time it appears and whenever the checkbox changes. The log-sharing button shows only while
 * that flag is set and the wizard log file exists.
 */
using VeldaNo.Languages;

namespace VeldaNo;

public partial class LegacyPage : ContentPage
{
    readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(5) };
    readonly string moduleUrl = DeviceUtils.ModuleUrl;

    public LegacyPage()
    {
        InitializeComponent();
        DebugCheckBox.IsChecked = Preferences.Default.Get("debug_mode", false);
    }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        UpdateShareLogVisibility();
    }
    void UpdateShareLogVisibility()
    {
        ShareLogButton.IsVisible = Preferences.Default.Get("debug_mode", false) && File.Exists(WizardPage.LogFilePath);
    }
    async void Cancel_Clicked(object sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }
    void GotoSettingsButton_Clicked(object sender, EventArgs e)
    {
        IPlatformApplication.Current.Services.GetRequiredService<IConfigurator>().OpenWifiSettings();
    }
    async void Continue_Clicked(object sender, EventArgs e)
    {
        // Disabling the button stops repeated taps from starting overlapping checks. It is turned
        // back on at the end on every path, because the request failure is caught.
        ContinueButton.IsEnabled = false;
        // While cellular data is on, the page warns the user and skips the reachability probe
        // entirely.
        if (IPlatformApplication.Current.Services.GetRequiredService<IConfigurator>().IsCellularDataEnabled()) {
            await DisplayAlert(AppResources.Problem, AppResources.CellularDataWarning, AppResources.OK);
        } else {
            try {
                // The response status is not checked, so any answer counts as reachable. Only a
                // thrown exception shows the missing-device alert, including the five-second
                // timeout.
                await client.GetAsync(moduleUrl);
                await Navigation.PushAsync(new NetworkSelectionPage());
            } catch (Exception) {
                await DisplayAlert(AppResources.Problem, AppResources.MissingDevice, AppResources.OK);
            }
        }
        ContinueButton.IsEnabled = true;
    }
    void DebugCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        Preferences.Default.Set("debug_mode", e.Value);
        UpdateShareLogVisibility();
    }
    async void ShareLog_Clicked(object sender, TappedEventArgs e)
    {
        var request = new ShareFileRequest
        {
            Title = "SybefenConnectWizard.txt",
            File = new ShareFile(WizardPage.LogFilePath)
        };
        await Share.RequestAsync(request);
    }
    async void HelpButton_Clicked(object sender, EventArgs e)
    {
        await Browser.Default.OpenAsync(new Uri("https://www.device-maker.example/helpmeWiFi"));
    }
    async void WebViewButton_Clicked(object sender, EventArgs e)
    {
        await Browser.Default.OpenAsync(new Uri(moduleUrl));
    }
}
