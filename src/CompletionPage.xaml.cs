/*
 * Final page that binds its view to the shared configuration context; Done reboots the device,
 * then pops back to the root page.
 */
using VeldaNo.Languages;

namespace VeldaNo;

public partial class CompletionPage : ContentPage
{
	public CompletionPage(ConfigurationContext configurationContext)
	{
		InitializeComponent();

		BindingContext = configurationContext;
	}

    private async void Done_Clicked(object sender, System.EventArgs e)
    {
		DeviceUtils.RebootDevice();
		await Navigation.PopToRootAsync();
    }
}
