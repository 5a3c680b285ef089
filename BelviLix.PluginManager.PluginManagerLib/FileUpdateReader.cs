/*
 * Fetches a remote XML list of file updates and turns it into FileUpdate objects. ReadFileUpdates
 * opens the URL with the shared User-Agent header and deserializes a ProductArray with no XML
 * namespace. Each product then passes through FileUpdateUrlConversion before the list is returned.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.IO;
using System.Xml.Serialization;

namespace BelviLix.PluginManager.PluginManagerLib
{
    public class FileUpdateReader
    {
        public static List<FileUpdate> ReadFileUpdates(string url)
        {
            List<FileUpdate> fileUpdates = new List<FileUpdate>();
            using (WebClient webClient = new WebClient())
            {
                webClient.Headers.Add(Commons.UserAgent, Commons.UserAgentValue);
                XmlSerializer mySerializer = new XmlSerializer(typeof(ProductArray), String.Empty); // Empty namespace. Old methods did not generate namespace.
                Stream xmlStream = null;
                try
                {
                    // A connection failure becomes ApplicationException with the connect-error
                    // text, keeping the WebException as inner exception.
                    xmlStream = webClient.OpenRead(url);
                }
                catch (WebException e)
                {
                    throw new ApplicationException(Properties.Resources.CouldNotConnectToServer, e);
                }
                XmlReader reader = XmlReader.Create(xmlStream);
                try
                {
                    ProductArray productArray = (ProductArray)mySerializer.Deserialize(reader);
                    // A list without products yields an empty result rather than an error.
                    if (productArray.products != null)
                    {
                        foreach (FileUpdate fileUpdate in productArray.products)
                        {
                            fileUpdates.Add(FileUpdateUrlConversion(fileUpdate));
                        }
                    }
                    xmlStream.Close();
                    reader.Close();
                }
                catch (Exception e)
                {
                    xmlStream.Close();
                    reader.Close();
                    throw new ApplicationException(Properties.Resources.CanNotGetRequiredDataFromServer, e);
                }
            }
            return fileUpdates;
        }

        /// <summary>
        /// Changes the given object in place and returns it. Each non-null URL is trimmed before
        /// decoding, and null URLs stay null.
        /// </summary>
        private static FileUpdate FileUpdateUrlConversion(FileUpdate fileUpdate)
        {
            string url = fileUpdate.URL;
            if (url != null) { fileUpdate.URL = Utility.HttpUrlDecode(url.Trim()); }
            string docUrl = fileUpdate.DocumentURL;
            if (docUrl != null) { fileUpdate.DocumentURL = Utility.HttpUrlDecode(docUrl.Trim()); }
            string logoUrl = fileUpdate.LogoURL;
            if (logoUrl != null) { fileUpdate.LogoURL = Utility.HttpUrlDecode(logoUrl.Trim()); }
            return fileUpdate;
        }
    }
}
