/*
 * Declares the app's launcher activity, which opens with the splash theme and handles the listed
 * configuration changes itself rather than being recreated.
 */
using Android.App;
using Android.Content.PM;

namespace VeldaNo;

[Activity(
        Theme = "@style/Maui.SplashTheme",
        MainLauncher = true,
        ConfigurationChanges = ConfigChanges.ScreenSize |
                               ConfigChanges.Orientation |
                               ConfigChanges.UiMode |
                               ConfigChanges.ScreenLayout |
                               ConfigChanges.SmallestScreenSize |
                               ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity { }
