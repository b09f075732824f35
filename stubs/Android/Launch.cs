// Stand-in for the phone's start (no Android here): what Android and MAUI's MauiApplication and
// MauiAppCompatActivity do before the first screen shows. Tests and the example start the app here.
using Microsoft.Maui.Dispatching;

namespace Android.App;

public static class Launch
{
    public static Microsoft.Maui.Controls.Window Start()
    {
        DispatcherProvider.SetCurrent(new MainDispatcherProvider());
        var mauiApp = VeldaNo.MauiProgram.CreateMauiApp();
        var application = mauiApp.Services.GetRequiredService<IApplication>();
        IPlatformApplication.Current = new PlatformApplication(mauiApp.Services, application);
        return (Microsoft.Maui.Controls.Window)application.CreateWindow(null);
    }

    sealed record PlatformApplication(IServiceProvider Services, IApplication Application) : IPlatformApplication;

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
