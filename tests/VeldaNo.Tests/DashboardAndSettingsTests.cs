/*
 * Checks the root page's offline dashboard and the settings page's language buttons, comparing
 * shown text with AppResources strings looked up for a given culture.
 */
using System.Globalization;
using Microsoft.Maui.Storage;
using VeldaNo.Languages;

namespace VeldaNo.Tests;

public class DashboardAndSettingsTests
{
    /// <summary>
    /// Looks up a string for an explicit culture, so the checks do not depend on the thread's
    /// current culture.
    /// </summary>
    static string Text(string key, string language) =>
        AppResources.ResourceManager.GetString(key, new CultureInfo(language))!;

    [Fact]
    public async Task OfflineDashboard_ShowsEmptyPageInCurrentLanguage()
    {
        var window = Harness.Start("de");
        var webView = window.Top().Named<WebView>("SybefenWebView");

        ((IWebViewController)webView).SendNavigating(new WebNavigatingEventArgs(
            WebNavigationEvent.NewPage, webView.Source, "https://web.device-maker.example/dashboard"));

        var html = (await Harness.Until(() => webView.Source as HtmlWebViewSource)).Html;
        Assert.Contains(Text("MissingServer", "de"), html);
        Assert.Contains(Text("Refresh", "de"), html);
        Assert.DoesNotContain("{{", html);
    }

    [Fact]
    public async Task Settings_LanguageButtonsRebuildPage_AndCancelPopsToRoot()
    {
        var window = Harness.Start("en");
        window.Top().ButtonWith("\uf013").SendClicked();
        var settings = await window.UntilTop<DevicePage>();

        Assert.StartsWith("v", settings.Named<Label>("VersionLabel").Text);
        var buttons = settings.Named<FlexLayout>("LanguageButtonsPanel").Children.Cast<Button>().ToList();
        // Nine language buttons, in this fixed order.
        Assert.Equal(["EN", "BG", "DE", "FR", "IT", "ES", "HU", "EL", "RO"], buttons.Select(b => b.Text));

        // Choosing DE stores the language and swaps in a new German DevicePage, keeping the stack
        // at root plus one page; choosing DE again keeps that page, and its one toolbar item pops
        // back to root.
        buttons.Single(b => b.Text == "DE").SendClicked();
        var german = await Harness.Until(() => window.Top() is DevicePage page && page != settings ? page : null);
        Assert.Equal("de", Preferences.Default.Get("app_language", ""));
        Assert.Equal(Text("Connect", "de"), german.Title);
        Assert.Equal([typeof(ManagementPage), typeof(DevicePage)], window.Navigation().NavigationStack.Select(p => p.GetType()));

        german.ButtonWith("DE").SendClicked();
        Assert.Same(german, window.Top());

        german.ToolbarItems.Single().Tap();
        await window.UntilTop<ManagementPage>();
        Assert.Single(window.Navigation().NavigationStack);
    }
}
