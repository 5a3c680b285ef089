using System;
using System.Collections.Generic;
using System.Net;

namespace BelviLix.PluginManager.PluginManagerLib
{
    public static class Utility
    {
        public static string HttpUrlDecode(string url)
        {
            return WebUtility.UrlDecode(url);
        }

        /// <summary>
        /// The disciplines of the plug-ins; a list without disciplines is for all of them.
        /// </summary>
        public static IList<String> AllDisciplines()
        {
            return new List<String> { "Ventilation", "Piping", "Electrical", "Sprinkler" };
        }
    }
}
