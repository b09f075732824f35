/*
 * Starts the app through Harness with "fr" as the saved language, then checks the UI culture and
 * that a ManagementPage showing the dashboard URL is the only page.
 */
using System.Globalization;

namespace VeldaNo.Tests;

public class StartTests
{
    [Fact]
    public void Start_AppliesSavedLanguage_AndShowsDashboard()
    {
        var window = Harness.Start("fr");

        Assert.Equal("fr", CultureInfo.CurrentUICulture.Name);
        var root = Assert.IsType<NavigationPage>(window.Page);
        // Assert.Single fails if any other page sits on the navigation stack alongside the
        // ManagementPage.
        var page = Assert.IsType<ManagementPage>(Assert.Single(root.Navigation.NavigationStack));
        var source = Assert.IsType<UrlWebViewSource>(page.Named<WebView>("SybefenWebView").Source);
        Assert.Equal("https://web.device-maker.example/dashboard", source.Url);
    }
}
