/*
 * Shared test setup: Start resets the simulated radio and the preferences and launches the app,
 * while the extension methods find pages and controls and wait for them. Tests run one at a time
 * for the whole assembly, since they share the static radio state and preferences.
 */
using Android;
using Microsoft.Maui.Storage;
using VeldaNo.Module;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VeldaNo.Tests;

/// <summary>Starts the app as the phone would, over a fresh radio, with the module stand-in's address set.</summary>
static class Harness
{
    public static Window Start(string language = "en", ModuleServer? module = null)
    {
        Radio.Reset();
        Preferences.Default.Set("app_language", language);
        Preferences.Default.Set("module_url", module?.Url ?? "http://127.0.0.1:9/cmd_do=wifi");
        Preferences.Default.Set("debug_mode", false);
        return Android.App.Launch.Start();
    }

    public static INavigation Navigation(this Window window) => window.Page!.Navigation;

    public static Page Top(this Window window) => window.Navigation().NavigationStack[^1];

    /// <summary>Polls until the probe gives a value, as the app's steps run on their own threads.</summary>
    public static async Task<T> Until<T>(Func<T?> probe, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var value = probe();
            // A probe counts as done when it returns anything but null or false, so bool probes
            // wait for true and reference probes for an object.
            if (value is not null and not false)
                return value;
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("condition not reached in " + seconds + " s");
            await Task.Delay(50);
        }
    }

    public static Task<TPage> UntilTop<TPage>(this Window window, int seconds = 20) where TPage : Page =>
        Until(() => window.Top() as TPage, seconds);

    public static T Named<T>(this Element element, string name) where T : Element => element.FindByName<T>(name);

    /// <summary>
    /// Single throws when no button, or more than one, has this text.
    /// </summary>
    public static Button ButtonWith(this Page page, string text) =>
        page.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == text);

    public static void Tap(this ToolbarItem item) => ((IMenuItemController)item).Activate();
}
