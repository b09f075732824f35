using System.Reflection;
using System.Text.RegularExpressions;
using Android;
using Microsoft.Maui.Storage;
using VeldaNo.Languages;
using VeldaNo.Module;

namespace VeldaNo.Tests;

public class ConnectionWizardTests
{
    /// <summary>
    /// Home is the secured network, joined with secret123 in the tests below, while the module
    /// access points are built with only [ESS] and no key.
    /// </summary>
    static readonly Radio.AccessPoint Home = new("Home", "[WPA2-PSK-CCMP][ESS]", "secret123");

    /// <summary>
    /// Reaches the wizard as a user would: the root page's icon button opens DevicePage, whose
    /// ConnectionWizard button pushes WizardPage, and each step waits because pushes complete
    /// asynchronously.
    /// </summary>
    static async Task<WizardPage> OpenWizard(Window window)
    {
        window.Top().ButtonWith("\uf013").SendClicked();
        (await window.UntilTop<DevicePage>()).ButtonWith(AppResources.ConnectionWizard).SendClicked();
        return await window.UntilTop<WizardPage>();
    }

    /// <summary>
    /// Returns the list only once it holds exactly count items, so a list that is still loading or
    /// not yet refiltered is not taken as the result.
    /// </summary>
    static async Task<List<WifiNetwork>> Listed(WizardPage wizard, int count) =>
        await Harness.Until(() => wizard.Named<CollectionView>("NetworkList").ItemsSource is List<WifiNetwork> l && l.Count == count ? l : null);

    [Fact]
    public async Task Wizard_JoinsHome_ThenHandsCredentialsToModule()
    {
        using var module = new ModuleServer("Sybefen-1A2B", new Dictionary<string, string> { ["Home"] = "secret123" });
        var window = Harness.Start(module: module);
        // InReach is set after Start, because Start resets the radio and would wipe it.
        Radio.InReach = [Home, new("Sybefen-1A2B", "[ESS]")];
        var wizard = await OpenWizard(window);

        var networks = await Listed(wizard, 2);
        Assert.Equal(["Home", "Sybefen-1A2B"], networks.Select(n => n.SSID));
        // Selecting Home shows the credentials section for it, and the typed password is used when
        // Connect is clicked.
        wizard.Named<CollectionView>("NetworkList").SelectedItem = networks[0];
        Assert.True(wizard.Named<StackLayout>("CredentialsSection").IsVisible);
        Assert.Equal("Home", wizard.Named<Label>("CredentialsSsid").Text);
        wizard.Named<Entry>("PasswordEntry").Text = "secret123";
        wizard.Named<Button>("ConnectBtn").SendClicked();

        // The wizard first joins the home network, then rescans and lists only the module network,
        // marked IsIot, and stores the home SSID and password in secure storage.
        await Harness.Until(() => Radio.JoinedSsid == "Home", 15);
        var iot = Assert.Single(await Listed(wizard, 1), n => n.IsIot);
        Assert.Equal("Sybefen-1A2B", iot.SSID);
        Assert.Equal("Home", await SecureStorage.Default.GetAsync("wizard_home_ssid"));
        Assert.Equal("secret123", await SecureStorage.Default.GetAsync("wizard_home_password"));

        // It then joins the module's open access point and sends the home credentials, which the
        // module accepts with Connected OK before the completion page shows the module's name.
        await Harness.Until(() => Radio.JoinedSsid == "Sybefen-1A2B", 10);
        var completion = await window.UntilTop<CompletionPage>(30);
        Assert.Equal(("Home", "secret123"), (module.Received[0]["ssid"], module.Received[0]["passwd"]));
        Assert.Equal("Connected OK", module.Status);
        Assert.Contains(completion.GetVisualTreeDescendants().OfType<Label>(), l => l.Text == "Sybefen-1A2B");
    }

    [Fact]
    public async Task UnreachableModule_ReconnectsWithinTheOneGlobalTimeout()
    {
        var window = Harness.Start();
        Radio.InReach = [Home, new("Sybefen-1A2B", "[ESS]")];
        // Deleting the log first makes the counts below cover this session only.
        File.Delete(WizardPage.LogFilePath);
        var wizard = await OpenWizard(window);
        wizard.Named<CollectionView>("NetworkList").SelectedItem = (await Listed(wizard, 2))[0];
        wizard.Named<Entry>("PasswordEntry").Text = "secret123";
        wizard.Named<Button>("ConnectBtn").SendClicked();

        static string Log() => File.ReadAllText(WizardPage.LogFilePath);
        // Two IoT connection established lines show that the wizard has rejoined the module at
        // least once after failing to reach it.
        await Harness.Until(() => Regex.Matches(Log(), "IoT connection established").Count >= 2, 60);
        // The test relies on a later try reading module_url again, so switching it now lets that
        // try reach this server and finish.
        using var module = new ModuleServer("Sybefen-1A2B", new Dictionary<string, string> { ["Home"] = "secret123" });
        Preferences.Default.Set("module_url", module.Url);
        await window.UntilTop<CompletionPage>(40);

        // However many reconnects happened, the single global timeout must have been started only
        // once.
        Assert.Single(Regex.Matches(Log(), "Global 3-minute timeout started"));
    }

    [Fact]
    public async Task ConnectAgain_ReleasesTheEarlierWifiLock()
    {
        Harness.Start();
        Radio.InReach = [new("Sybefen-1A2B", "[ESS]")];
        var configurator = IPlatformApplication.Current!.Services.GetRequiredService<IConfigurator>();

        // Two connects in a row, then one release: the lock count is back at zero only if the
        // second connect released the lock taken by the first.
        Assert.True(await configurator.ConnectToWifiAsync("Sybefen-1A2B", "", keepConnection: false));
        Assert.True(await configurator.ConnectToWifiAsync("Sybefen-1A2B", "", keepConnection: false));
        configurator.ReleaseWifiConnection();

        Assert.Equal(0, Radio.WifiLocksHeld);
    }

    [Fact]
    public async Task ConnectCancelled_NeitherBindsNorReportsSuccess()
    {
        Harness.Start();
        Radio.InReach = [new("Sybefen-1A2B", "[ESS]")];
        var configurator = IPlatformApplication.Current!.Services.GetRequiredService<IConfigurator>();
        // The token cancels after 200 ms, and the connect must then throw a cancellation and leave
        // no Wi-Fi network bound.
        using var cts = new CancellationTokenSource(200);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => configurator.ConnectToWifiAsync("Sybefen-1A2B", "", keepConnection: false, token: cts.Token));

        Assert.Null(await configurator.GetBoundWifiSsidAsync());
    }

    [Fact]
    public async Task Scan_DropsHiddenAndRepeatedNetworks_AndMarksSecuredOnes()
    {
        Harness.Start();
        // Worked case: the empty SSID is dropped as hidden, the second b is dropped as a repeat so
        // the first, open b stays, OWE and WEP both count as secured, and the result comes back
        // sorted as a, b, c.
        Radio.InReach = [new("", "[WPA2-PSK-CCMP][ESS]"), new("b", "[ESS]"), new("a", "[OWE][ESS]"), new("b", "[WPA2-PSK-CCMP][ESS]"), new("c", "[WEP][ESS]")];

        var networks = await IPlatformApplication.Current!.Services.GetRequiredService<IConfigurator>().ScanWifiNetworksAsync();

        Assert.Equal([("a", true), ("b", false), ("c", true)], networks.Select(n => (n.SSID, n.RequiresPassword)));
    }

    [Fact]
    public void ModuleFilter_KeepsModulePrefixesInAnyCase_AsIot()
    {
        // FilterIotNetworks is private and static, so it is reached by reflection and invoked with
        // no instance.
        var filter = typeof(WizardPage).GetMethod("FilterIotNetworks", BindingFlags.Static | BindingFlags.NonPublic)!;
        var all = new[] { "Home", "sybefen-1", "LORLABEX-2", "esp_3", "MyESP" }.Select(s => new WifiNetwork { SSID = s }).ToList();

        var kept = (List<WifiNetwork>)filter.Invoke(null, [all])!;

        // Case is ignored: sybefen-1, LORLABEX-2 and esp_3 are kept, while Home and MyESP, whose
        // ESP is not at the start, are dropped.
        Assert.Equal(["sybefen-1", "LORLABEX-2", "esp_3"], kept.Select(n => n.SSID));
        Assert.All(kept, n => Assert.True(n.IsIot));
    }

    [Fact]
    public async Task WrongHomePassword_JoinFails_AndWizardStaysBeforeModuleScan()
    {
        var window = Harness.Start();
        Radio.InReach = [Home, new("Sybefen-1A2B", "[ESS]")];
        // An empty stored home SSID is the baseline that a failed join must leave unchanged.
        await SecureStorage.Default.SetAsync("wizard_home_ssid", "");
        File.Delete(WizardPage.LogFilePath);
        var wizard = await OpenWizard(window);
        wizard.Named<CollectionView>("NetworkList").SelectedItem = (await Listed(wizard, 2))[0];
        wizard.Named<Entry>("PasswordEntry").Text = "wrong-password";
        wizard.Named<Button>("ConnectBtn").SendClicked();

        await Harness.Until(() => File.ReadAllText(WizardPage.LogFilePath).Contains("Home WiFi result: FAILED"), 40);
        // The pause gives any step that wrongly continued time to show up before the checks: no
        // join, no stored SSID, only the first scan, and the list section still hidden.
        await Task.Delay(1000);

        Assert.Null(Radio.JoinedSsid);
        Assert.Equal("", await SecureStorage.Default.GetAsync("wizard_home_ssid"));
        Assert.Equal(1, Radio.ScansStarted);
        Assert.False(wizard.Named<StackLayout>("NetworkListSection").IsVisible);
    }

    [Fact]
    public async Task WifiOff_StartsNoScan()
    {
        var window = Harness.Start();
        // With Wi-Fi off the wizard must show neither its busy section nor a network list.
        Radio.WifiEnabled = false;

        var wizard = await OpenWizard(window);
        await Task.Delay(500);

        Assert.False(wizard.Named<StackLayout>("BusySection").IsVisible);
        Assert.False(wizard.Named<StackLayout>("NetworkListSection").IsVisible);
    }

    [Fact]
    public async Task DebugMode_ShowsLogPanel_AndWritesLogFile()
    {
        var window = Harness.Start();
        // debug_mode is set after Start, because Start resets it to false.
        Preferences.Default.Set("debug_mode", true);
        Radio.InReach = [Home];
        File.Delete(WizardPage.LogFilePath);

        var wizard = await OpenWizard(window);
        await Listed(wizard, 1);

        Assert.True(wizard.Named<StackLayout>("DebugPanel").IsVisible);
        // The same scan line must appear in the on-screen debug log and in the log file, which
        // also carries a session header.
        Assert.Contains("Scan complete. Found 1 network(s): Home", wizard.Named<Label>("DebugLog").Text);
        var log = File.ReadAllText(WizardPage.LogFilePath);
        Assert.Contains("=== Session", log);
        Assert.Contains("Scan complete. Found 1 network(s): Home", log);
    }
}
