/*
 * Checks the customer's update location for a newer build of one plug-in and downloads it. The
 * constructor records the calling assembly's version as the installed one. IsUpdateAvailable must
 * run before Download, because Download fetches the pack that IsUpdateAvailable stored in
 * AvailableUpdate.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BelviLix.PluginManager.PluginManagerLib;

namespace BelviLix.Plugins.Updater
{
    /// <summary>
    /// Looks for a newer version of a plug-in in the plug-in list of the customer's update location,
    /// and downloads it.
    /// </summary>
    public class Updater
    {
        public const string PluginListName = "plugins";

        public string PluginFolder { get; }
        public string Platform { get; }
        public string PluginName { get; }
        public string CustomerName { get; }
        /// <summary>
        /// True: the installed version is the plug-in assembly's version; false: the Windows installer
        /// registrations tell which plug-in packs are installed and which replace them.
        /// </summary>
        public bool IgnoreWinReg { get; }
        public Version InstalledVersion { get; }
        public InstallPack AvailableUpdate { get; private set; }
        public string DownloadedFilePath { get; private set; }
        public string LastError { get; private set; }

        /// <summary>
        /// NoInlining keeps this constructor as its own frame, so GetCallingAssembly returns the
        /// plug-in assembly that calls it and not one further up the stack.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Updater(string pluginFolder, string platform, string pluginName, string customerName, bool ignoreWinReg)
        {
            PluginFolder = pluginFolder;
            Platform = platform;
            PluginName = pluginName;
            CustomerName = customerName;
            IgnoreWinReg = ignoreWinReg;
            InstalledVersion = Assembly.GetCallingAssembly().GetName().Version;
            Commons.SetUserAgentValue(pluginName);
        }

        public bool IsUpdateAvailable()
        {
            // Cleared first, so a failed check leaves no pack from an earlier call.
            AvailableUpdate = null;
            LocationReader locationReader = new LocationReader { Program = Platform };
            locationReader.ReadLocations();
            Location location = locationReader.GetLocation(CustomerName);
            // Without the customer's location or a plugins list there is nothing to compare.
            if (location == null || !location.ListURLs.ContainsKey(PluginListName))
            {
                return false;
            }
            InstallPackCompare compare = new InstallPackCompare
            {
                SelectedProgram = Platform,
                SelectedProgramVersion = McAca.GetVersion(),
                Location = location,
                Disciplines = Utility.AllDisciplines()
            };
            compare.CheckPlugins(IgnoreWinReg);
            // With IgnoreWinReg, only available packs newer than InstalledVersion count; otherwise
            // the updated packs from the comparison are taken as they are. Of the packs named
            // PluginName, the highest version wins.
            AvailableUpdate = (IgnoreWinReg ? compare.AvailablePlugins : compare.UpdatedPlugins)
                .Where(pack => pack.PluginName == PluginName && (!IgnoreWinReg || ParseVersion(pack.Version) > InstalledVersion))
                .OrderByDescending(pack => ParseVersion(pack.Version))
                .FirstOrDefault();
            return AvailableUpdate != null;
        }

        public bool Download(string path)
        {
            Downloader downloader = new Downloader();
            bool ok = downloader.Download(AvailableUpdate, path);
            // The path and error are copied whatever the result, so a failed download's error
            // stays readable in LastError.
            DownloadedFilePath = downloader.FilePath;
            LastError = downloader.LastError;
            return ok;
        }

        private static Version ParseVersion(string version)
        {
            // Unparsable text reads as 0.0, which never passes the newer-than check; for example,
            // "beta" against an installed 1.0 is not newer.
            return Version.TryParse(version, out Version parsed) ? parsed : new Version(0, 0);
        }
    }
}
