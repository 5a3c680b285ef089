/*
 * Names one update location and maps list names to their URLs, as read by LocationReader for the
 * platform program; InstallPackCompare looks up its "plugins" and "localizations" lists.
 */
using System.Collections.Generic;

namespace BelviLix.PluginManager.PluginManagerLib
{
    public class Location
    {
        public string Name { get; set; }

        /// <summary>
        /// Location can contain multiple lists. Lists have name and URL.
        /// For example list could contain 3 different URLs - One for plugin updates, second for file updates
        /// and third for information messages that can each contain different set of files.
        /// </summary>
        public Dictionary<string, string> ListURLs { get; set; }
    }
}
