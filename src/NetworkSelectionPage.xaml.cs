/*
 * Lists the SSID entries served by the device's module page so the user can pick one to configure.
 * Each time the page appears or Refresh is tapped, LoadData fetches the page, reads status, device
 * name and network type from its raw HTML, and may offer to jump straight to CompletionPage when
 * the device already reports Connected. Otherwise it reloads the page with HtmlAgilityPack and
 * binds one ConfigurationContext per table input value. Picking an entry pushes ConfigurationPage
 * with that context, while Cancel or Back reboots the device and returns to the root page.
 */
using HtmlAgilityPack;
using System.Collections.ObjectModel;
using VeldaNo.Languages;

namespace VeldaNo;

public partial class NetworkSelectionPage : ContentPage
{
    /// <summary>
    /// One collection is reused across loads and cleared before each new list is built.
    /// </summary>
    private readonly ObservableCollection<ConfigurationContext> items = [];
    /// <summary>
    /// The 5-second timeout covers only the first status request; the later HtmlWeb load uses its
    /// own request.
    /// </summary>
    private readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(5) };

    public NetworkSelectionPage()
    {
        InitializeComponent();
    }

    private async void Cancel_Clicked(object sender, EventArgs e)
    {
        DeviceUtils.RebootDevice();
        await Navigation.PopToRootAsync();
    }

    /// <summary>
    /// Returning true consumes the system back action, so only the reboot and PopToRootAsync take
    /// effect.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        DeviceUtils.RebootDevice();
        Navigation.PopToRootAsync();
        return true;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // This also runs on returning from ConfigurationPage, so the list is fetched again each
        // time.
        LoadData();
    }

    /// <summary>
    /// Clearing SelectedItem lets the same row be tapped again; the resulting empty selection exits
    /// at the pattern check.
    /// </summary>
    private async void SsidListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not ConfigurationContext context)
        {
            return;
        }

        ((CollectionView)sender).SelectedItem = null;

        // The suffix is stripped from the shared context object itself, e.g. "Home (WEAK)" becomes
        // "Home" before ConfigurationPage sees it.
        if (context.SSID.EndsWith(" (WEAK)"))
        {
            context.SSID = context.SSID[..^" (WEAK)".Length];
        }

        var page = new ConfigurationPage
        {
            BindingContext = context
        };

        await Navigation.PushAsync(page);
    }

    private void RefreshButton_Clicked(object sender, EventArgs e)
    {
        LoadData();
    }

    private async void LoadData()
    {
        try
        {
            Status.Text = "";
            DeviceName.Text = "";

            Refresh.IsEnabled = false;
            ssidListView.IsVisible = false;
            activityIndicator.IsVisible = true;

            // Any failure here or later, including a non-success status, ends in the MissingDevice
            // alert.
            var response = await client.GetAsync(DeviceUtils.ModuleUrl);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception("Cannot load information from the device.");
            }

            var body = await response.Content.ReadAsStringAsync();

            Status.Text = DetectStatus(body);
            var deviceName = DetectDevice(body);
            DeviceName.Text = deviceName;
            var networkType = DetectDeviceNetworkType(body);

            // True only when the device reports Connected and the user answers Yes; the finally
            // block still restores the controls after this early return.
            if (await ConfirmBeforeLoading(body))
            {
                await Navigation.PushAsync(new CompletionPage(new ConfigurationContext { DeviceName = deviceName }));
                return;
            }

            items.Clear();

            // The page is fetched a second time after a three-second wait; only this copy supplies
            // the SSID list.
            await Task.Delay(3000);

            HtmlWeb web = new HtmlWeb();
            var document = await web.LoadFromWebAsync(DeviceUtils.ModuleUrl);
            // Selects the value attributes of inputs inside table cells; SelectNodes returns null
            // rather than an empty list when nothing matches.
            var nodes = document.DocumentNode.SelectNodes("//tr/td/input/@value");

            if (nodes != null)
            {
                foreach (HtmlNode node in nodes)
                {
                    items.Add(new ConfigurationContext { SSID = node.Attributes["value"].Value, DeviceName = deviceName, NetworkType = networkType});
                }
            }

            ssidListView.ItemsSource = items;
        }
        catch (Exception)
        {
            await DisplayAlert(AppResources.Problem, AppResources.MissingDevice, AppResources.OK);
        }
        finally
        {
            Refresh.IsEnabled = true;
            activityIndicator.IsVisible = false;
            ssidListView.IsVisible = true;
        }
    }

    private async Task<bool> ConfirmBeforeLoading(string body)
    {
        // The && short-circuits, so the dialog appears only when the status is Connected.
        return (DeviceUtils.DetectDeviceStatus(body) == DeviceStatus.Connected) &&
            (await DisplayAlert(AppResources.Warning, AppResources.ConfigAgain, AppResources.Yes, AppResources.No));
    }

    #region StringHelpers

    private string DetectStatus(string body)
    {
        string startString = "<br/>Status: <b>";
        int startIndex = body.IndexOf(startString);
        int endIndex = startIndex == -1 ? -1 : body.IndexOf("</b>", startIndex);

        if (startIndex == -1 || endIndex == -1)
            return "";

        // Example: "<br/>Status: <b>OK</b>" yields "OK".
        return body.Substring(startIndex + startString.Length, endIndex - startIndex - startString.Length);
    }

    private string DetectDevice(string body)
    {
		// Prefixes are tested in this order and the first match wins; the case-sensitive checks
		// keep "SYBEFEN-" and "Sybefen-" apart.
		if (body.Contains("LorlaBex-"))
			return ExtractDeviceName(body, "LorlaBex-");

		if (body.Contains("SYBEFEN-"))
			return ExtractDeviceName(body, "SYBEFEN-");

		if (body.Contains("Sybefen-"))
			return ExtractDeviceName(body, "Sybefen-");

		return "";
    }

    /// <summary>
    /// This uses the same prefix order as DetectDevice, so the name and type always come from the
    /// same prefix.
    /// </summary>
    private NetworkType DetectDeviceNetworkType(string body)
    {
        if (body.Contains("LorlaBex-"))
            return NetworkType.LorlaBex;

        if (body.Contains("SYBEFEN-"))
            return NetworkType.ProxelXXX;

        if (body.Contains("Sybefen-"))
            return NetworkType.Proxel;

        return NetworkType.Unknown;
    }

    private string ExtractDeviceName(string body, string startString)
    {
        int startIndex = body.IndexOf(startString);
        int endIndexByAngleBracket = body.IndexOf("<", startIndex);
        int endIndexBySpace = body.IndexOf(" ", startIndex);
        // The name ends at the nearer of "<" and a space, but a missing one (-1) wins the
        // comparison and yields an empty name. Example: "LorlaBex-12 x<" gives "LorlaBex-12".
        int endIndex = endIndexByAngleBracket <= endIndexBySpace ? endIndexByAngleBracket : endIndexBySpace;

        if (startIndex == -1 || endIndex == -1)
            return "";

        // The returned name keeps its prefix.
        return body.Substring(startIndex, endIndex - startIndex);
    }
    #endregion
}
