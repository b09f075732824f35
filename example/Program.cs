// The start on this machine: the phone's part of the launch (stubs/Android), then what the window shows.
var window = Android.App.Launch.Start();

var stack = new List<string> { window.Page!.GetType().Name };
if (window.Page is Microsoft.Maui.Controls.NavigationPage navigation)
    stack.AddRange(navigation.Navigation.NavigationStack.Select(page => page.GetType().Name));
Console.WriteLine(string.Join(" > ", stack));

var webView = window.Page.Navigation.NavigationStack[0].FindByName<Microsoft.Maui.Controls.WebView>("SybefenWebView");
Console.WriteLine(((Microsoft.Maui.Controls.UrlWebViewSource)webView.Source).Url);
