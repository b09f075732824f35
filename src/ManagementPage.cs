/*
 * Shows a remote dashboard in a WebView. Whenever the view starts navigating to an https address,
 * the page probes the dashboard address. If that probe throws, for example on no connection or
 * after five seconds, an embedded HTML page with localized text replaces the web content.
 */
using VeldaNo.Languages;

namespace VeldaNo;

public partial class ManagementPage : ContentPage
{
    readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(5) };
    readonly string centralServerUrl = "https://web.device-maker.example/dashboard";

    public ManagementPage()
    {
        InitializeComponent();
        SybefenWebView.Source = centralServerUrl;
    }
    async void ConfigureButton_Clicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new DevicePage());
    }
    async void WebView_Navigating(object sender, WebNavigatingEventArgs e)
    {
        // Empty and non-https targets skip the probe entirely.
        if (string.IsNullOrEmpty(e.Url) || !e.Url.StartsWith("https://")) {
            return;
        }
        try {
            // Only an exception triggers the fallback. An error status code does not.
            await client.GetAsync(centralServerUrl);
        } catch (Exception) {
            LoadDefaultContentToWebView();
        }
    }
    void LoadDefaultContentToWebView()
    {
        using Stream stream = typeof(ManagementPage).Assembly.GetManifestResourceStream(@"VeldaNo.Html.Empty.html");
        // If the resource is missing, the view keeps its current content.
        if (stream == null) {
            return;
        }
        using var reader = new StreamReader(stream);
        // Fills the template placeholders with localized strings.
        var htmlContent = reader.ReadToEnd()
            .Replace("{{message}}", AppResources.MissingServer)
            .Replace("{{refresh}}", AppResources.Refresh);
        SybefenWebView.Source = new HtmlWebViewSource {
            Html = htmlContent
        };
    }
}
