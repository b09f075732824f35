/*
 * Holds the data a setup flow passes around: a scanned network with its on-screen name colour, and
 * the home and IoT network details filled in across steps.
 */
using Microsoft.Maui.Graphics;

namespace VeldaNo
{
    public class WifiNetwork
    {
        public string SSID { get; set; } = string.Empty;
        public bool RequiresPassword { get; set; } = true;
        public bool IsIot { get; set; } = false;
        public string DisplayName => RequiresPassword ? SSID : $"{SSID}";

        /// <summary>
        /// IoT networks are drawn in orange; every other network uses a fixed hex colour.
        /// </summary>
        public Color NameColor => IsIot ? Colors.Orange : Color.FromArgb("#6c757d");
    }

    /// <summary>
    /// Every string starts empty rather than null, so readers need no null checks before a value is
    /// filled in.
    /// </summary>
    public class WizardContext
    {
        public string HomeSSID { get; set; } = string.Empty;
        public string HomePassword { get; set; } = string.Empty;
        
        public string IotSSID { get; set; } = string.Empty;
        public string IotPassword { get; set; } = string.Empty;
        public bool IotRequiresPassword { get; set; }
        public NetworkType IotNetworkType { get; set; }
        
        public string IotDeviceName { get; set; } = string.Empty;
    }
}
