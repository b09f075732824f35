/*
 * Holds the SSID, device name and network type that CompletionPage binds to.
 */
namespace VeldaNo
{
    public class ConfigurationContext
    {
        public string SSID { get; set; } = string.Empty;

        public string DeviceName { get; set; } = string.Empty;

        public NetworkType NetworkType { get; set; }
    }
}
