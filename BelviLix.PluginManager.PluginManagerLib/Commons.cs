/*
 * Holds shared constants and process-wide settings: the User-Agent header name and value that
 * every web request in this library sends, the registry key, value name and default for the
 * location list URL, and the process bitness. UserAgentValue stays null until SetUserAgentValue is
 * called.
 */
using System;

namespace BelviLix.PluginManager.PluginManagerLib
{
    public static class Commons
    {
        public const string LastSupportedYear = "2020";
        public const string UserAgent = "User-Agent";
        public static string UserAgentValue { get; set; }

        /// <summary>
        /// Registry key that holds value for location list URL.
        /// </summary>
        public const string CheckForUpdatesRegKey = @"SOFTWARE\Welvidor Oy\Plugin Manager";

        /// <summary>
        ///Registry value for holding address of URL which lists all locations.
        /// </summary>
        public const string LocationListURLRegValue = @"LocationListURL";

        /// <summary>
        /// URL for default location for finding all locations.
        /// </summary>
        public const string LocationListURLDefault = @"https://updates.example/product/updatelocations/updatelocations.xml";

        /// <summary>
        /// An 8-byte pointer means a 64-bit process; the uninstall-key lookup and the CPU
        /// architecture check branch on this.
        /// </summary>
        public static bool Is64BitProcess
        {
            get { return (IntPtr.Size == 8); }
        }

        public static void SetUserAgentValue(string pluginName)
        {
            // Spaces are removed from the plugin name, so "My Plugin" gives
            // "PluginUpdater/2017.5/MyPlugin"; a null name throws.
            UserAgentValue = String.Format("PluginUpdater/2017.5/{0}", pluginName.Replace(" ", String.Empty));
        }
    }
}
