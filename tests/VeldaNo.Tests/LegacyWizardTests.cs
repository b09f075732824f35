using System.Reflection;
using Android;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using VeldaNo.Languages;
using VeldaNo.Module;

namespace VeldaNo.Tests;

public class LegacyWizardTests
{
    /// <summary>
    /// Cafe is open, with an empty password, and Home needs secret123; the selection page lists
    /// them in this order.
    /// </summary>
    static readonly Dictionary<string, string> Networks = new() { ["Cafe"] = "", ["Home"] = "secret123" };

    static async Task<LegacyPage> OpenLegacyPage(Window window)
    {
        window.Top().ButtonWith("\uf013").SendClicked();
        (await window.UntilTop<DevicePage>()).ButtonWith(AppResources.LegacyWizard).SendClicked();
        return await window.UntilTop<LegacyPage>();
    }

    /// <summary>
    /// Waits until the SSID list has a source, since the page fills it only after it appears.
    /// </summary>
    static async Task<NetworkSelectionPage> OpenNetworkSelection(Window window)
    {
        (await OpenLegacyPage(window)).Named<Button>("ContinueButton").SendClicked();
        var page = await window.UntilTop<NetworkSelectionPage>();
        await Harness.Until(() => page.Named<CollectionView>("ssidListView").ItemsSource);
        return page;
    }

    /// <summary>
    /// Picks Home, the second item after Cafe, and saves secret123 on the configuration page that
    /// opens.
    /// </summary>
    static async Task<ConfigurationPage> SaveHomePassword(Window window)
    {
        var selection = await OpenNetworkSelection(window);
        selection.Named<CollectionView>("ssidListView").SelectedItem = Items(selection)[1];
        var configuration = await window.UntilTop<ConfigurationPage>();
        configuration.Named<Entry>("Password").Text = "secret123";
        configuration.Named<Button>("SaveButton").SendClicked();
        return configuration;
    }

    static List<ConfigurationContext> Items(NetworkSelectionPage page) =>
        page.Named<CollectionView>("ssidListView").ItemsSource.Cast<ConfigurationContext>().ToList();

    [Fact]
    public async Task LegacyWizard_SendsCredentials_AndCompletes()
    {
        using var module = new ModuleServer("Sybefen-1A2B", Networks);
        var window = Harness.Start(module: module);

        var selection = await OpenNetworkSelection(window);
        // Before any credentials are sent, the module reports Idle along with its name.
        Assert.Equal("Idle", selection.Named<Label>("Status").Text);
        Assert.Equal("Sybefen-1A2B", selection.Named<Label>("DeviceName").Text);
        Assert.Equal(["Cafe", "Home"], Items(selection).Select(i => i.SSID));

        selection.Named<CollectionView>("ssidListView").SelectedItem = Items(selection)[1];
        var configuration = await window.UntilTop<ConfigurationPage>();
        Assert.Equal("Home", configuration.Named<Entry>("NetworkSSID").Text);
        var password = configuration.Named<Entry>("Password");
        var save = configuration.Named<Button>("SaveButton");
        // Save is disabled for 12345 but enabled for an empty password, as for an open network,
        // and for secret123.
        password.Text = "12345";
        Assert.False(save.IsEnabled);
        password.Text = "";
        Assert.True(save.IsEnabled);
        password.Text = "secret123";
        Assert.True(save.IsEnabled);

        save.SendClicked();
        // Connecting shows while the credentials are sent, and the completion page follows once
        // the module reports Connected OK.
        await Harness.Until(() => configuration.Named<Label>("activityText").Text == AppResources.Connecting);
        var completion = await window.UntilTop<CompletionPage>(20);
        Assert.Equal("Connected OK", module.Status);
        Assert.Equal(("Home", "secret123"), (module.Received[0]["ssid"], module.Received[0]["passwd"]));
        Assert.Contains(completion.GetVisualTreeDescendants().OfType<Label>(), l => l.Text == "Sybefen-1A2B");
    }

    [Fact]
    public async Task Done_RebootsModule_AndPopsToRoot()
    {
        using var module = new ModuleServer("Sybefen-1A2B", Networks);
        var window = Harness.Start(module: module);
        // The completion page is pushed directly, since only its Done button is under test.
        var completion = new CompletionPage(new ConfigurationContext { DeviceName = "Sybefen-1A2B" });
        await window.Navigation().PushAsync(completion);

        completion.ButtonWith(AppResources.Done).SendClicked();

        await window.UntilTop<ManagementPage>();
        // The reboot request can arrive after the page pops, so the test polls for the first
        // request received.
        Assert.Equal("reboot", (await Harness.Until(() => module.Received.FirstOrDefault()))["reboot"]);
    }

    [Fact]
    public async Task NetworkSelectionCancel_RebootsModule_AndPopsToRoot()
    {
        using var module = new ModuleServer("Sybefen-1A2B", Networks);
        var window = Harness.Start(module: module);
        var selection = await OpenNetworkSelection(window);

        // Cancelling from the list must send reboot and return to the root page.
        selection.ToolbarItems.Single().Tap();

        await window.UntilTop<ManagementPage>();
        Assert.Equal("reboot", (await Harness.Until(() => module.Received.FirstOrDefault()))["reboot"]);
    }

    [Fact]
    public async Task ConfigurationCancel_RebootsModuleOnlyBeforeCredentialsAreSent()
    {
        using var module = new ModuleServer("Sybefen-1A2B", Networks);
        var window = Harness.Start(module: module);
        var selection = await OpenNetworkSelection(window);
        selection.Named<CollectionView>("ssidListView").SelectedItem = Items(selection)[1];
        (await window.UntilTop<ConfigurationPage>()).ToolbarItems.Single().Tap();
        await window.UntilTop<ManagementPage>();
        Assert.Equal("reboot", (await Harness.Until(() => module.Received.FirstOrDefault()))["reboot"]);

        // Second pass: the second request, the savewifi after the earlier reboot, is awaited, and
        // cancelling must then send no reboot, so savewifi stays the last request even after the
        // half-second wait.
        var configuration = await SaveHomePassword(window);
        await Harness.Until(() => module.Received.Count == 2);
        await Task.Delay(200);
        configuration.ToolbarItems.Single().Tap();
        await window.UntilTop<ManagementPage>();
        await Task.Delay(500);

        Assert.Equal("savewifi", module.Received.Last()["savewifi"]);
    }

    [Fact]
    public async Task ConfigurationStatusPoll_CountsAnErrorAnswerAsAFailedTry()
    {
        using var module = new ModuleServer("Sybefen-1A2B", Networks);
        var window = Harness.Start(module: module);
        var configuration = await SaveHomePassword(window);
        await Harness.Until(() => module.Received.Count == 1);
        // Once savewifi has arrived, module_url is pointed at a path the server does not serve, so
        // the status poll gets an error answer, which must count as a failed try and show Retry.
        Preferences.Default.Set("module_url", module.Url.Replace("cmd_do=wifi", "missing"));

        await Harness.Until(() => configuration.Named<Label>("activityText").Text == AppResources.Retry, 15);
        configuration.ToolbarItems.Single().Tap();
    }

    /// <summary>
    /// Each body pairs a phrase with the one checked after it, so the earlier-checked phrase wins:
    /// WAIT / Wrong password gives Wait, and lowercase connected ok matches nothing and gives
    /// Unknown.
    /// </summary>
    [Theory]
    [InlineData("Status: Idle, Connected OK", DeviceStatus.Idle)]
    [InlineData("Connected OK / Connecting", DeviceStatus.Connected)]
    [InlineData("Connecting / WAIT", DeviceStatus.Connecting)]
    [InlineData("WAIT / Wrong password", DeviceStatus.Wait)]
    [InlineData("Wrong password / No AP found", DeviceStatus.WrongPassword)]
    [InlineData("No AP found / Connect fail", DeviceStatus.NoAPFound)]
    [InlineData("Not in STATION mode / N/A", DeviceStatus.NotInStationMode)]
    [InlineData("Connect fail / N/A", DeviceStatus.Failed)]
    [InlineData("N/A", DeviceStatus.NotAvailable)]
    [InlineData("connected ok", DeviceStatus.Unknown)]
    public void DetectDeviceStatus_FirstPhraseInOrderWins(string body, DeviceStatus expected) =>
        Assert.Equal(expected, DeviceUtils.DetectDeviceStatus(body));

    [Fact]
    public async Task NetworkSelection_ReadsNameAndFamily_AndStripsWeakSuffix()
    {
        // Worked cases of the family read from the module name: LorlaBex-77 gives LorlaBex,
        // SYBEFEN-9C gives ProxelXXX and Sybefen-1A2B gives Proxel; the reported Home (WEAK) is
        // offered as Home.
        foreach (var (name, type) in new[] { ("LorlaBex-77", NetworkType.LorlaBex), ("SYBEFEN-9C", NetworkType.ProxelXXX), ("Sybefen-1A2B", NetworkType.Proxel) })
        {
            // Each round starts its own module and app, and the module is disposed at the end of
            // the loop body.
            using var module = new ModuleServer(name, new Dictionary<string, string> { ["Home (WEAK)"] = "secret123" });
            var window = Harness.Start(module: module);
            var selection = await OpenNetworkSelection(window);

            Assert.Equal(name, selection.Named<Label>("DeviceName").Text);
            var item = Assert.Single(Items(selection));
            Assert.Equal((type, name), (item.NetworkType, item.DeviceName));
            selection.Named<CollectionView>("ssidListView").SelectedItem = item;
            Assert.Equal("Home", (await window.UntilTop<ConfigurationPage>()).Named<Entry>("NetworkSSID").Text);
        }
    }

    [Fact]
    public async Task LegacyPage_ButtonsReachBrowserSettingsAndShare_AndContinueStopsOnCellularData()
    {
        using var module = new ModuleServer("Sybefen-1A2B", Networks);
        var window = Harness.Start(module: module);
        File.Delete(WizardPage.LogFilePath);
        var page = await OpenLegacyPage(window);

        page.ButtonWith(AppResources.DeviceHelp).SendClicked();
        page.ButtonWith("\uf25a").SendClicked();
        // The help button opens the maker's help page and the icon button opens the module's URL,
        // read from the last two browser opens.
        Assert.Equal(["https://www.device-maker.example/helpmeWiFi", module.Url], Browser.Default.Opened.TakeLast(2).Select(u => u.OriginalString));
        page.ButtonWith(AppResources.OpenWifiSettings).SendClicked();
        // StartedActions holds only this action, because Start reset the radio.
        Assert.Equal("android.settings.WIFI_SETTINGS", Radio.StartedActions.Single());

        var shareLog = page.Named<Label>("ShareLogButton");
        // The share-log label shows only while debug mode is on and the log file exists: checked
        // with no file it stays hidden, and after the file is written, unchecking and checking
        // again reveals it.
        page.Named<CheckBox>("DebugCheckBox").IsChecked = true;
        Assert.True(Preferences.Default.Get("debug_mode", false));
        Assert.False(shareLog.IsVisible);
        File.WriteAllText(WizardPage.LogFilePath, "log");
        page.Named<CheckBox>("DebugCheckBox").IsChecked = false;
        Assert.False(shareLog.IsVisible);
        page.Named<CheckBox>("DebugCheckBox").IsChecked = true;
        Assert.True(shareLog.IsVisible);
        var tap = shareLog.GestureRecognizers.OfType<TapGestureRecognizer>().Single();
        // SendTapped is not public, so the tap is raised by reflection, and the share request must
        // carry the log file.
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(tap, [shareLog, null]);
        Assert.Equal(WizardPage.LogFilePath, Share.Requests[^1].File.FullPath);

        // With cellular data on, Continue must leave LegacyPage on top.
        Radio.CellularData = true;
        page.Named<Button>("ContinueButton").SendClicked();
        await Task.Delay(1000);
        Assert.Same(page, window.Top());
    }
}
