/*
 * Reads the named update locations from a remote XML document whose address comes from the
 * registry or a built-in default. For each Location element it keeps the URL lists of the Program
 * entry that matches PlatformProgram, which is derived from Program. ReadLocations must run before
 * GetLocation and GetLocations, which only search the list it fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;
using Microsoft.Win32;
using System.IO;

namespace BelviLix.PluginManager.PluginManagerLib
{
    public class LocationReader
    {
        public String Program { get; set; }
        /// <summary>
        /// A Program containing "aca" (case-sensitive) or "autocad" (any case) maps to "mcaca";
        /// every other program, recognized or not, maps to "mcrev". A null Program throws.
        /// </summary>
        public String PlatformProgram
        {
            get
            {
                if (this.Program.Contains("aca") || this.Program.ToLower().Contains("autocad"))
                {
                    return "mcaca";
                }
                else
                {
                    return "mcrev";
                }
            }
        }

        private IList<Location> locations = new List<Location>();

        /// <summary>
        /// Program must be set first. A missing registry key or value falls back to the default
        /// URL, and each call replaces the earlier list.
        /// </summary>
        public void ReadLocations()
        {
            if (this.Program == null)
            {
                throw new ApplicationException(Properties.Resources.ProgramNameNotInitialized);
            }
            this.locations = new List<Location>();
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(Commons.CheckForUpdatesRegKey);
            String url = null;
            if (registryKey != null)
            {
                url = (String)registryKey.GetValue(Commons.LocationListURLRegValue, Commons.LocationListURLDefault);
                registryKey.Close();
            }

            if (url == null)
            {
                url = Commons.LocationListURLDefault;
            }
            
            ReadLocationsFromUrl(url);
        }


        /// <summary>
        /// Returns the first location whose name matches exactly, letter case included, or null.
        /// </summary>
        public Location GetLocation(string name)
        {
            foreach (Location location in locations)
            {
                if (location.Name.Equals(name))
                {
                    return location;
                }
            }
            return null;
        }
        
        public List<String> GetLocations()
        {
            List<String> locationNameList = new List<String>();
            
            foreach (Location location in locations)
            {
                locationNameList.Add(location.Name);
            }
            
            return locationNameList;
        }

        /// <summary>
        /// Only connection failures and malformed XML become ApplicationException. The client is
        /// disposed as soon as the stream has been opened.
        /// </summary>
        private void ReadLocationsFromUrl(String url)
        {
            WebClient webClient = new WebClient();
            webClient.Headers.Add(Commons.UserAgent, Commons.UserAgentValue);
            Stream xmlStream = null;
            try
            {
                xmlStream = webClient.OpenRead(url);
            }
            catch (WebException e)
            {
                throw new ApplicationException(Properties.Resources.CouldNotConnectToServer, e);
            }
            finally
            {
                webClient.Dispose();
            }
            XmlReader reader = XmlReader.Create(xmlStream);
            try
            {
                if (reader.ReadToFollowing("Locations"))
                {
                    while (reader.ReadToFollowing("Location"))
                    {
                        // Each Location is read through a subtree reader so that Name and Program
                        // lookups cannot run into the next Location; entries without a Name are
                        // skipped.
                        XmlReader subReader = reader.ReadSubtree();
                        if (subReader.ReadToFollowing("Name"))
                        {
                            Location location= new Location();
                            location.Name = subReader.ReadElementContentAsString().Trim();
                            location.ListURLs= ReadProgramUpdateLists(subReader);
                            locations.Add(location);
                        }
                        subReader.Close();
                    }
                }

                reader.Close();
                xmlStream.Close();
            }
            catch (XmlException e)
            {
                reader.Close();
                xmlStream.Close();
                throw new ApplicationException(Properties.Resources.CanNotGetRequiredDataFromServer, e);
            }
        }

        /// <summary>
        /// Takes the lists of the first Program whose ProgramName equals PlatformProgram and stops
        /// there; a location with no such program gets an empty dictionary.
        /// </summary>
        private Dictionary<String, String> ReadProgramUpdateLists(XmlReader reader)
        {
            Dictionary<String, String> updateLists = new Dictionary<String, String>();

            while (reader.ReadToFollowing("Program"))
            {
                XmlReader subReader = reader.ReadSubtree();

                if (subReader.ReadToDescendant("ProgramName") && subReader.ReadElementContentAsString().Trim().Equals(this.PlatformProgram))
                {
                    updateLists = ReadUpdateLists(subReader);
                    subReader.Close();
                    break;
                }
                subReader.Close();
            }

            return updateLists;
        }

        /// <summary>
        /// Each List needs a ListName followed by a sibling URL, which is decoded. A List without a
        /// URL is skipped. A repeated ListName makes Add throw ArgumentException, which the caller
        /// does not wrap.
        /// </summary>
        private Dictionary<String, String>ReadUpdateLists(XmlReader reader)
        {
            Dictionary<String, String> updateLists = new Dictionary<String, String>();
            string listName;
            string listUrl;

            while (reader.ReadToFollowing("List"))
            {
                if (reader.ReadToFollowing("ListName"))
                {
                    listName = reader.ReadElementContentAsString().Trim();
                    if (reader.ReadToNextSibling("URL"))
                    {
                        listUrl = reader.ReadElementContentAsString().Trim();
                        updateLists.Add(listName, Utility.HttpUrlDecode(listUrl));
                    }
                }
            }
            return updateLists;
        }
    }
}
