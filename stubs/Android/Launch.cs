// Stand-in for the phone's start (no Android here): what Android and MAUI's MauiApplication and
// MauiAppCompatActivity do before the first screen shows. Tests and the example start the app here.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;

namespace Android.App;

public static class Launch
{
    public static Window Start()
    {
        DispatcherProvider.SetCurrent(new MainDispatcherProvider());
        DependencyService.RegisterSingleton<IFontNamedSizeService>(new NamedSizes());
        var mauiApp = VeldaNo.MauiProgram.CreateMauiApp();
        var application = mauiApp.Services.GetRequiredService<IApplication>();
        IPlatformApplication.Current = new PlatformApplication(mauiApp.Services, application);
        return (Window)application.CreateWindow(null);
    }

    sealed record PlatformApplication(IServiceProvider Services, IApplication Application) : IPlatformApplication;

    /// <summary>The named font sizes that the platform gives (FontSize="Small" and the like).</summary>
    sealed class NamedSizes : IFontNamedSizeService
    {
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small or NamedSize.Default => 14,
            NamedSize.Medium => 17,
            NamedSize.Large => 22,
            NamedSize.Caption => 12,
            NamedSize.Title => 24,
            NamedSize.Header => 96,
            _ => 16
        };
    }

    sealed class MainDispatcherProvider : IDispatcherProvider
    {
        readonly MainDispatcher dispatcher = new();

        public IDispatcher? GetForCurrentThread() => dispatcher;
    }

    /// <summary>There is no UI thread here: every thread may touch the views, so actions run at once.</summary>
    sealed class MainDispatcher : IDispatcher
    {
        public bool IsDispatchRequired => false;

        public bool Dispatch(Action action)
        {
            action();
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => action());
            return true;
        }

        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
    }
}
