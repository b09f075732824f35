using Android.Webkit;
using Microsoft.Maui.Handlers;

namespace VeldaNo;

/// <summary>
/// Enables DOM storage and cookies in the web view
/// </summary>
public class CustomWebViewHandler : WebViewHandler
{
    protected override WebView CreatePlatformView()
    {
        var webView = base.CreatePlatformView();
        webView.Settings.DomStorageEnabled = true;
        // Cookies are switched on globally through the shared CookieManager, and third-party
        // cookies for this web view.
        CookieManager.Instance?.SetAcceptCookie(true);
        CookieManager.Instance?.SetAcceptThirdPartyCookies(webView, true);
        return webView;
    }
}
