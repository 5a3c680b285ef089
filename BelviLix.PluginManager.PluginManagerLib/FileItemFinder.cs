/*
 * Lists the files of a data directory together with their update settings, merging what is on disk
 * with the entries of an updateinfo.xml file in the same directory. ReadItems first makes one
 * FileItem per file with mode "Ask", keyed by lower-cased name in a shared dictionary. It then
 * overlays Date and UpdateMode from the XML and adds XML-only entries whose mode is "no". The
 * dictionary is cleared on every call, so no result carries over between calls, and failures
 * surface as ApplicationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;

namespace BelviLix.PluginManager.PluginManagerLib
{
    public class FileItem
    {
        public string Name { get; set; }
        public DateTime Date { get; set; }
        public string UpdateMode { get; set; }
    }

    public class FileItemReader
    {
        #region Properties
        public string DataDirectory { get; set; }

        public string Extension { get; set; }
        #endregion Properties

        #region Private data
        /// <summary>
        /// Keys are lower-cased file names, which makes lookups from updateinfo.xml
        /// case-insensitive. A second XML-only entry with the same key makes Add throw, and that
        /// ends as ApplicationException.
        /// </summary>
        Dictionary<string, FileItem> items = new Dictionary<string, FileItem>();
        #endregion Private data

        public List<FileItem> ReadItems()
        {
            List<FileItem> files = new List<FileItem>();

            IList<string> list = null;
            items.Clear();
            
            //Read all files from data directory
            try
            {
                // A null, blank or whitespace Extension lists every file; ".dwg" gives the pattern
                // "*.dwg".
                if (Extension != null && !Extension.Trim().Equals(String.Empty))
                {
                    list = new List<string>(Directory.GetFiles(DataDirectory, "*" + Extension));
                }
                else
                {
                    list = new List<string>(Directory.GetFiles(DataDirectory));
                }
                foreach (string fileName in list)
                {
                    // Removes the directory and one separator, so with DataDirectory "C:\data" the
                    // path "C:\data\a.txt" becomes "a.txt". This expects DataDirectory to have no
                    // trailing separator.
                    string strippedFilename = fileName.Substring(DataDirectory.Length + 1);
                    // The settings file itself is never listed as an item, whatever its letter
                    // case.
                    if (!strippedFilename.ToLower().Equals("updateinfo.xml"))
                    {
                        FileItem file = new FileItem();
                        file.Name = strippedFilename;
                        file.UpdateMode = "Ask";
                        items.Add(strippedFilename.ToLower(), file);
                    }
                }
            }
            catch (Exception e)
            {
                // Any listing error, such as a missing directory or a null DataDirectory, is
                // rethrown as ApplicationException carrying only its message.
                throw new ApplicationException( e.Message);
            }

            string updateInfoPath = DataDirectory + "\\updateinfo.xml";

            if (File.Exists(updateInfoPath))
            {
                FileStream fileStream = new FileStream(updateInfoPath, FileMode.Open, FileAccess.Read, FileShare.Read);

                XmlReader reader = null;
                try
                {
                    reader = XmlReader.Create(fileStream);

                    //Create dummy entries for protected files
                    if (reader.ReadToFollowing("UpdateInfo"))
                    {
                        while (reader.ReadToFollowing("Item"))
                        {
                            if (reader.ReadToFollowing("Name"))
                            {
                                string name = reader.ReadElementContentAsString().Trim();
                                string itemKey = name.ToLower();
                                if (items.ContainsKey(itemKey))
                                {
                                    FileItem file = items[itemKey];
                                    // Date and UpdateMode are read as later siblings of Name, in
                                    // that order, so an UpdateMode placed before Date is not
                                    // found. An unparsable Date throws and is wrapped below.
                                    if (reader.ReadToNextSibling("Date"))
                                    {
                                        file.Date = reader.ReadElementContentAsDateTime();
                                    }
                                    if (reader.ReadToNextSibling("UpdateMode"))
                                    {
                                        file.UpdateMode = reader.ReadElementContentAsString().Trim();
                                    }
                                }
                                //Even not in directory and No mode
                                else if(itemKey != null && !itemKey.Trim().Equals(String.Empty))
                                {
                                    FileItem file = new FileItem();
                                    file.Name = name;
                                    if (reader.ReadToNextSibling("Date"))
                                    {
                                        file.Date = reader.ReadElementContentAsDateTime();
                                    }
                                    if (reader.ReadToNextSibling("UpdateMode"))
                                    {
                                        file.UpdateMode = reader.ReadElementContentAsString().Trim();
                                    }

                                    if (file.UpdateMode != null && file.UpdateMode.ToLower().Equals("no"))
                                    {
                                        items.Add(itemKey, file);
                                    }
                                }
                            }
                            reader.ReadToDescendant("Item");
                        }

                    }

                    reader.Close();
                    fileStream.Close();
                }
                catch (Exception e)
                {
                    if (reader != null) { reader.Close(); }
                    fileStream.Close();
                    // Reader and stream are closed on the error path too, and the file path is
                    // appended to the message with the original exception attached.
                    throw new ApplicationException(Properties.Resources.ErrorOnReadingFile + updateInfoPath, e);
                }
            }

            //Adds the list items to the list
            foreach (FileItem file in items.Values)
            {
                files.Add(file);
            }

            return files;
        }
    }
}
