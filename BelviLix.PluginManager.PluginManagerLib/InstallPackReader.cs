/*
 * Downloads a remote plugin or localization list and turns it into normalized InstallPack objects.
 * ReadPluginUpdates deserializes an InstallPackArray with no XML namespace. PluginUpdateConversion
 * then trims and decodes the URLs and brings Id and Replaces into the upper-case braced GUID form
 * that InstallPackCompare compares with registry GUIDs.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace BelviLix.PluginManager.PluginManagerLib
{
    public class InstallPackReader
    {
        public static IList<InstallPack> ReadPluginUpdates(string url)
        {
            IList<InstallPack> plugins = new List<InstallPack>();
            using (WebClient webClient = new WebClient())
            {
                webClient.Headers.Add(Commons.UserAgent, Commons.UserAgentValue);
                XmlSerializer mySerializer = new XmlSerializer(typeof(InstallPackArray), String.Empty); // Empty namespace. Old methods did not generate namespace.
                // A connection failure here is not wrapped and propagates as thrown by WebClient.
                Stream xmlStream = webClient.OpenRead(url);

                InstallPackArray array = null;
                try
                {
                    array = (InstallPackArray)mySerializer.Deserialize(XmlReader.Create(xmlStream));
                }
                catch (Exception e)
                {
                    // A deserialization failure closes the stream and becomes ApplicationException
                    // with the original attached.
                    xmlStream.Close();
                    throw new ApplicationException(Properties.Resources.CanNotGetRequiredDataFromServer, e);
                }

                foreach (InstallPack pack in array.products)
                {
                    plugins.Add(PluginUpdateConversion(pack));
                }
                xmlStream.Close();
            }
            return plugins;
        }

        /// <summary>
        /// Makes necessary conversions to the values
        /// </summary>
        private static InstallPack PluginUpdateConversion(InstallPack plugin)
        {
            string url = plugin.URL;
            if (url != null) { plugin.URL = Utility.HttpUrlDecode(url.Trim()); }
            string docUrl = plugin.DocumentURL;
            if (docUrl != null) { plugin.DocumentURL = Utility.HttpUrlDecode(docUrl.Trim()); }
            string logoUrl = plugin.LogoURL;
            if (logoUrl != null) { plugin.LogoURL = Utility.HttpUrlDecode(logoUrl.Trim()); }
            // Id is upper-cased, and a 36-character GUID gets braces, giving 38 characters. The
            // text "null" in any case, or any result that is not 38 characters long, leaves Id
            // null, so InstallPackCompare skips the pack.
            string id = plugin.Id != null ? plugin.Id.Trim() : null;
            if (id != null)
            {
                if (id.ToLower().Equals("null"))
                {
                    id = null;
                }
                else
                {
                    id = id.ToUpper().Trim();
                    if (id.Length == 36)
                    {
                        id = "{" + id + "}";
                    }
                }
            }

            if (id != null && id.Length == 38)
            {
                plugin.Id = id;
            }
            else
            {
                plugin.Id = null;
            }

            // Replaces entries get the same treatment, and entries that do not end up 38
            // characters long are dropped rather than kept as null.
            List<String> cleared = new List<String>();
            foreach (String s in plugin.Replaces)
            {
                id = s.ToUpper().Trim();
                if (id.Length == 36) { id = "{" + id + "}"; }
                if (id.Length == 38)
                {
                    cleared.Add(id);
                }
            }
            plugin.Replaces = cleared;

            return plugin;
        }
    }
}
