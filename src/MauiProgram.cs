#if ANDROID
using Android.Content;
#endif

namespace VeldaNo;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
			.ConfigureFonts(fonts => {
				fonts.AddFont("fa-solid-900.otf", "FontAwesomeSolid");
            })
            .ConfigureMauiHandlers(handlers =>
            {
#if ANDROID
                handlers.AddHandler<WebView, CustomWebViewHandler>();
#endif
            });

        builder.Services.AddSingleton<IConfigurator, Configurator>();
        return builder.Build();
	}
}
