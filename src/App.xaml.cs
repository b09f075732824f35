/*
 * Applies the saved language, then loads the XAML components, and opens a window whose navigation
 * stack starts at ManagementPage.
 */
using Microsoft.Maui.Platform;
using System.Net.Http.Json;
using System.Text.Json;

namespace VeldaNo
{
    public partial class App : Application
    {
        public App()
        {
            // Runs before InitializeComponent, so the saved language is set before the XAML loads.
            LanguageService.ApplySaved();

            InitializeComponent();
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            return new Window(new NavigationPage(new ManagementPage()));
        }
    }
}
