/*
 * Stores the chosen language code as a preference and applies it to the .NET culture settings;
 * Current falls back to the device UI language, or "en" if that language is not in Supported.
 */
using System.Globalization;

namespace VeldaNo;

/// <summary>
/// Uygulama dilini yonetir: tercih kaydedilir ve kultur ayarlari uygulanir.
/// Sadece bu class'ta listelenen diller secilebilir.
/// </summary>
public static class LanguageService
{
	private const string PrefKey = "app_language";

	public static readonly (string Code, string Label)[] Supported = new[]
	{
		("en", "English"),
		("bg", "Български"),
		("de", "Deutsch"),
		("fr", "Français"),
		("it", "Italiano"),
		("es", "Español"),
		("hu", "Magyar"),
		("el", "Ελληνικά"),
		("ro", "Română"),
	};

	public static string Current => Preferences.Default.Get(PrefKey, DeviceDefault);

	private static string DeviceDefault
	{
		get
		{
			var code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
			// For example, a device culture of tr-TR gives "tr", which is not listed, so "en" is
			// returned.
			return Supported.Any(s => s.Code == code) ? code : "en";
		}
	}

	public static void Apply(string code)
	{
		Preferences.Default.Set(PrefKey, code);
		var cultureInfo = new CultureInfo(code);
		// The Default properties cover threads created later, while the settings below cover the
		// calling thread.
		CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
		CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
		CultureInfo.CurrentCulture = cultureInfo;
		CultureInfo.CurrentUICulture = cultureInfo;
		Thread.CurrentThread.CurrentCulture = cultureInfo;
		Thread.CurrentThread.CurrentUICulture = cultureInfo;
	}

	/// <summary>Kayitli tercihi (yoksa cihaz dilini) uygular.</summary>
	public static void ApplySaved()
	{
		Apply(Current);
	}
}
