using VeldaNo.Languages;

namespace VeldaNo;

public partial class DevicePage : ContentPage
{
	public DevicePage()
	{
		InitializeComponent();
		VersionLabel.Text = "v" + Microsoft.Maui.ApplicationModel.AppInfo.VersionString;
		CreditLabel.Text = "by Northwind Labs / www.northwind.example";

		foreach (var (code, label) in LanguageService.Supported)
		{
			var selected = code == LanguageService.Current;
			var btn = new Button
			{
				Text = code.ToUpper(),
				WidthRequest = 44,
				HeightRequest = 34,
				Padding = new Thickness(0),
				FontSize = 11,
				FontAttributes = FontAttributes.Bold,
				CornerRadius = 6,
				Margin = new Thickness(2),
				BackgroundColor = selected ? Color.FromArgb("#512BD4") : Color.FromArgb("#e9ecef"),
				TextColor = selected ? Colors.White : Color.FromArgb("#495057"),
			};
			btn.Clicked += (s, e) => OnLanguageButtonClicked(code);
			LanguageButtonsPanel.Add(btn);
		}
	}

	private void OnLanguageButtonClicked(string code)
	{
		// Tapping the already active language does nothing, so the page is not rebuilt.
		if (code == LanguageService.Current) return;
		LanguageService.Apply(code);
		// Sayfa yeniden olusturulur; metinler yeni dilde yuklenir.
		Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () =>
		{
			// Pushing before this page is removed means the stack never goes empty.
			// A fresh page is needed because the XAML reads its texts once through x:Static at
			// build time.
			await Navigation.PushAsync(new DevicePage(), false);
			Navigation.RemovePage(this);
		});
	}

	private async void Cancel_Clicked(object sender, EventArgs e)
	{
		await Navigation.PopToRootAsync();
	}

	private async void ConnectionWizardButton_Clicked(object sender, EventArgs e)
	{
		// The debug flag is read on each tap, so a change to the preference applies to the next
		// wizard started.
		bool debugMode = Preferences.Default.Get("debug_mode", false);
		await Navigation.PushAsync(new WizardPage(debugMode));
	}

	private async void LegacyWizardButton_Clicked(object sender, EventArgs e)
	{
		await Navigation.PushAsync(new LegacyPage());
	}
}

internal class DeviceUtils
{
	/// <summary>
	/// The module's page. Every request to the module reads it here; the preference module_url points it
	/// elsewhere.
	/// </summary>
	public static string ModuleUrl => Preferences.Default.Get("module_url", "http://192.168.4.1/cmd_do=wifi");

	/// <summary>
	/// Cihazin WiFi ayarlarini bosaltir ve yeniden baslatir: ssid="" passwd="" reboot=reboot.
	/// Cevap beklenmez, hatalar yok sayilir.
	/// </summary>
	public static async Task RebootDevice()
	{
		using var client = new HttpClient();
		var data = new Dictionary<string, string>
		{
			{ "ssid", "" },
			{ "passwd", "" },
			{ "reboot", "reboot" }
		};
		// The device may reboot or drop its access point before it answers, so failures are
		// ignored and the caller is never told about them.
		try
		{
			await client.PostAsync(ModuleUrl, new FormUrlEncodedContent(data));
		}
		catch (Exception)
		{
			// Timeout/disconnect beklenen — cihaz zaten rebootluyor
		}
	}

	/// <summary>
	/// Cihaz durum sayfasindan status enumini cikar.
	/// </summary>
	public static DeviceStatus DetectDeviceStatus(string body)
	{
		// Order matters: the first matching phrase wins, so a body holding several phrases maps to
		// the earliest check. No match gives Unknown.
		if (body.Contains("Idle")) return DeviceStatus.Idle;
		if (body.Contains("Connected OK")) return DeviceStatus.Connected;
		if (body.Contains("Connecting")) return DeviceStatus.Connecting;
		if (body.Contains("WAIT")) return DeviceStatus.Wait;
		if (body.Contains("Wrong password")) return DeviceStatus.WrongPassword;
		if (body.Contains("No AP found")) return DeviceStatus.NoAPFound;
		if (body.Contains("Not in STATION mode")) return DeviceStatus.NotInStationMode;
		if (body.Contains("Connect fail")) return DeviceStatus.Failed;
		if (body.Contains("N/A")) return DeviceStatus.NotAvailable;
		return DeviceStatus.Unknown;
	}
}
