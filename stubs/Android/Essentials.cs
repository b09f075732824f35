// Stand-ins for the MAUI Essentials members that Android backs and that throw on plain net10.0 (no
// phone here). They take the place of the package's types of the same names in this build: settings
// and secure storage keep their values in memory, the browser and the share sheet record what they were
// asked for, permissions are granted and the main thread is the dispatcher.
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Microsoft.Maui.ApplicationModel
{
    public static class Permissions
    {
        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePlatformPermission, new() =>
            Task.FromResult(PermissionStatus.Granted);

        public class BasePlatformPermission
        {
            public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions => [];
        }

        public class LocationWhenInUse : BasePlatformPermission { }
    }

    public static class AppInfo
    {
        public static string VersionString => typeof(AppInfo).Assembly.GetName().Version!.ToString(3);
    }

    public class Browser
    {
        public static Browser Default { get; } = new();

        public List<Uri> Opened { get; } = [];

        public Task<bool> OpenAsync(Uri uri)
        {
            Opened.Add(uri);
            return Task.FromResult(true);
        }
    }

    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action) =>
            Dispatching.Dispatcher.GetForCurrentThread()!.Dispatch(action);
    }
}

namespace Microsoft.Maui.ApplicationModel.DataTransfer
{
    public static class Share
    {
        public static List<ShareFileRequest> Requests { get; } = [];

        public static Task RequestAsync(ShareFileRequest request)
        {
            Requests.Add(request);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Maui.Storage
{
    public class Preferences
    {
        readonly Dictionary<string, object?> values = [];

        public static Preferences Default { get; } = new();

        public T Get<T>(string key, T defaultValue)
        {
            lock (values)
                return values.TryGetValue(key, out var value) ? (T)value! : defaultValue;
        }

        public void Set<T>(string key, T value)
        {
            lock (values)
                values[key] = value;
        }
    }

    public class SecureStorage
    {
        readonly Dictionary<string, string> values = [];

        public static SecureStorage Default { get; } = new();

        public Task<string?> GetAsync(string key)
        {
            lock (values)
                return Task.FromResult(values.GetValueOrDefault(key));
        }

        public Task SetAsync(string key, string value)
        {
            lock (values)
                values[key] = value;
            return Task.CompletedTask;
        }
    }

    public static class FileSystem
    {
        public static string AppDataDirectory { get; } =
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "VeldaNo")).FullName;
    }
}
