using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using BelviLix.Plugins.Application.ConnectionModule;
using BelviLix.Plugins.Application.ViewModels;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.Extensions;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;

namespace BelviLix.Plugins.CalviVel.ConnectionModule
{
    /// <summary>
    ///     Implementation of the web connector.
    /// </summary>
    public class CalviVelWebConnectorModule : WebConnectorModule
    {
        /// <summary>
        ///     Constructor.
        /// </summary>
        /// <param name="dimensioningProgramName">The name of the dimensioning program.</param>
        /// <param name="knownTypes">List of the known types.</param>
        public CalviVelWebConnectorModule(string dimensioningProgramName, List<Type> knownTypes)
            : base(dimensioningProgramName, knownTypes)
        {
        }

        /// <summary>
        ///     Launch the dimensioning software.
        /// </summary>
        /// <param name="projectIn">The AHU document.</param>
        /// <param name="customerData">The customerData.</param>
        /// <param name="mode">The mode (new or open).</param>
        /// <param name="retVal">Result of dimensioning program.</param>
        /// <param name="specialName">Special input name used for the special requests.</param>
        /// <param name="specialValue">Special value to be used for the special requests.</param>
        /// <param name="callerIsRevitPlugin">True is called by Revit plugin.</param>
        /// <param name="projectSelection">Force to select which web platform be used..</param>
        /// <returns>Project.</returns>
        public AhuProject LaunchDimensioningSoftware(AhuProject projectIn, CustomerData customerData, ConnectionMode mode, out bool? retVal, string specialName = "", string specialValue = "", bool callerIsRevitPlugin = false, ProjectSelection projectSelection = ProjectSelection.ObrevelAcad)
        {
            // Both branches below ignore the incoming mode and specialName/specialValue; the
            // selection alone picks New or Open, and the download extension is always ".mah".
            AhuProject result = null;
            retVal = true;
            if (projectSelection == ProjectSelection.ObrevelAcad)
            {
                result = this.OpenDimensioningSoftware(projectIn, customerData, ConnectionMode.New, out retVal, string.Empty, string.Empty, callerIsRevitPlugin, ".mah");
            }
            else if (projectSelection == ProjectSelection.GalroTra)
            {
                result = this.OpenDimensioningSoftware(projectIn, customerData, ConnectionMode.Open, out retVal, string.Empty, string.Empty, callerIsRevitPlugin, ".mah");
            }

            return result;
        }

        /// <summary>
        /// Open original URL with proxy serve modifications.
        /// </summary>
        /// <param name="projectIn">Project data.</param>
        /// <param name="customerData">Customer data.</param>
        /// <param name="mode">Open mode: new / open.</param>
        /// <param name="retVal">is it ok?.</param>
        /// <param name="specialName">Possible special name.</param>
        /// <param name="specialValue">Possible special item value.</param>
        /// <param name="callerIsRevitPlugin">Flag that indicates if the call is from the Revit plugin.</param>
        /// <param name="downloadExtension">Downloaded file extension to check.</param>
        /// <returns>Project data.</returns>
        public override AhuProject OpenDimensioningSoftware(AhuProject projectIn, CustomerData customerData, ConnectionMode mode, out bool? retVal, string specialName = "", string specialValue = "", bool callerIsRevitPlugin = false, string downloadExtension = ".mah")
        {
            Guid guidOut;
            // When the first AHU has no ParentID that parses as a GUID (or there are no AHUs), an
            // Open request is handed to the desktop GalroTra connector instead of the web
            // configurator.
            if (Guid.TryParse(projectIn.Ahus.FirstOrDefault()?.ParentID, out guidOut) == false)
            {
                if (mode == ConnectionMode.Open)
                {
                    string SYS_CAD_Path = string.Empty;
                    // The registry value is expected to end with a path separator, because the
                    // executable name is appended directly with no separator.
                    Application.Models.Registry.ReadString("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\ObreVel\\GalroTra\\Any Version", "LastInstalledVersionFolder", ref SYS_CAD_Path);
                    SYS_CAD_Path += "DnWin.exe";
                    var connectorModule = new BelviLix.Plugins.Obrevel.ConnectionModule.GalroTraConnectorModule("GalroTra", knownTypes, true);
                    return connectorModule.OpenDimensioningSoftware(projectIn, customerData, mode, out retVal, SYS_CAD_Path);
                }
            }

            // From here retVal stays false unless the UI process runs and exits with code 1, so
            // any failure to launch ends in a null return.
            retVal = false;

            // Create the basic configuration
            WebApplicationViewModel urlHandler = new WebApplicationViewModel(customerData.ApplicationName, callerIsRevitPlugin);
            urlHandler.SessionID = customerData.SessionGuid.ToString();
            urlHandler.DownloadUri = customerData.XMLDownloadUrl + customerData.SessionGuid + downloadExtension;

            // handle the project props
            var airFlowSupply = string.Empty;
            var airFlowExtract = string.Empty;
            var pressureDropSupply = string.Empty;
            var pressureDropExtract = string.Empty;
            var pressureDropOutdoor = string.Empty;
            var pressureDropExhaust = string.Empty;

            if (projectIn != null)
            {
                if (projectIn.Ahus != null && projectIn.Ahus.Count > 0)
                {
                    foreach (PluginAhu ahu in projectIn.Ahus)
                    {
                        // Across several AHUs, each value is taken from the first AHU that has it
                        // set to something other than "0" or empty; later AHUs cannot overwrite
                        // it.
                        if (airFlowSupply == "0" || airFlowSupply == string.Empty)
                            airFlowSupply = ahu.Properties.GetPropertyValue("AirFlowSupply_ls", airFlowSupply);
                        if (airFlowExtract == "0" || airFlowExtract == string.Empty)
                            airFlowExtract = ahu.Properties.GetPropertyValue("AirFlowExtract_ls", airFlowExtract);
                        if (pressureDropSupply == "0" || pressureDropSupply == string.Empty)
                            pressureDropSupply = ahu.Properties.GetPropertyValue("PressureDropSupply_Pa", pressureDropSupply);
                        if (pressureDropExtract == "0" || pressureDropExtract == string.Empty)
                            pressureDropExtract = ahu.Properties.GetPropertyValue("PressureDropExtract_Pa", pressureDropExtract);
                        if (pressureDropOutdoor == "0" || pressureDropOutdoor == string.Empty)
                            pressureDropOutdoor = ahu.Properties.GetPropertyValue("PressureDropOutdoor_Pa", pressureDropOutdoor);
                        if (pressureDropExhaust == "0" || pressureDropExhaust == string.Empty)
                            pressureDropExhaust = ahu.Properties.GetPropertyValue("PressureDropExhaust_Pa", pressureDropExhaust);
                    }
                }
            }

            urlHandler.AirFlowSupply_ls = airFlowSupply;
            urlHandler.AirFlowExtract_ls = airFlowExtract;
            urlHandler.PressureDropSupply_Pa = pressureDropSupply;
            urlHandler.PressureDropExtract_Pa = pressureDropExtract;
            urlHandler.PressureDropOutdoor_Pa = pressureDropOutdoor;
            urlHandler.PressureDropExhaust_Pa = pressureDropExhaust;
            urlHandler.SpecialName = specialName;
            urlHandler.SpecialValue = specialValue;

            if (mode == ConnectionMode.New)
            {
                urlHandler.PostAction = "new";
            }
            else if (mode == ConnectionMode.Open)
            {
                // Open mode reads Ahus[0] directly, so it needs projectIn with at least one AHU;
                // an empty list throws here.
                urlHandler.ProjectID = projectIn.Ahus[0].ParentID;
                urlHandler.AhuID = projectIn.Ahus[0].ID;
                urlHandler.PostAction = "open";
            }

            // Tell the Ahu logic the connectionmode
            connectionMode = mode;

            // Serialize data to be posted
            string postData = Encoding.UTF8.GetString(urlHandler.GetPostData());

            // create the address to the server, which can be probed
            if (string.IsNullOrEmpty(postData))
                urlHandler.Address = customerData.WebApplicationUrl;
            else
                urlHandler.Address = customerData.WebApplicationUrl + "?cadLogin=true&" + postData;

            // Check if a URL to logout has been specified.
            urlHandler.LogOutAddress = customerData.LogOutAddress;

            // Start web ui
            var webControlPath = GetPluginUiPath();

            var isNonXmlFileDownloaded = false;

            if (File.Exists(webControlPath))
            {
                // make sure our download dir exists
                string tempFolder = Utils.GetApplicationTempPath(customerData.ApplicationName);
                // The path is built as temp\session\<download file name>. Its directory is the
                // session folder, and the later file scan uses that directory.
                tempFolder = tempFolder + "\\" + customerData.SessionGuid + "\\" + Path.GetFileName(urlHandler.DownloadUri);
                if (Directory.Exists(Path.GetDirectoryName(tempFolder)))
                {
                    // The session folder is cleared. A failed delete is ignored so a locked
                    // leftover does not stop the launch.
                    try
                    {
                        // might be locked?
                        Directory.Delete(Path.GetDirectoryName(tempFolder), true);
                    }
                    catch (Exception)
                    {
                        // not much we can do, exception we don't care
                    }
                }

                Directory.CreateDirectory(Path.GetDirectoryName(tempFolder));

                // An empty argument is passed when the server invokes; otherwise "Continue" is
                // passed to the UI process.
                var continueExceptionValue = customerData.ServerInvokes ? string.Empty : "Continue";
                var startInfo = new ProcessStartInfo
                {
                    CreateNoWindow = false,
                    UseShellExecute = false,
                    FileName = webControlPath,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments = "run \"" + urlHandler.Address + "\" \"" + customerData.ApplicationName + "\" \"" + continueExceptionValue + "\" \"" + urlHandler.DownloadUri + "\" \"" + tempFolder + "\" \"" + customerData.Customer + "\""
                };

                var downloadedXmlFile = string.Empty;
                try
                {
                    // The calling thread blocks, polling every 500 ms, until the UI process exits.
                    // Exit code 1 means success. Launch errors are swallowed and leave retVal
                    // false.
                    using (var exeProcess = Process.Start(startInfo))
                    {
                        while (!exeProcess.HasExited)
                        {
                            Thread.Sleep(500);
                        }

                        retVal = exeProcess.ExitCode == 1;
                    }
                }
                catch
                {
                } // Don't do anything. If exe doesn't exist or null return value is processed furthur on the code.

				// get the downloaded XML file content
				try
				{
					// There should be only one xml file on the folder
					foreach (var file in Directory.GetFiles(Path.GetDirectoryName(tempFolder)))
					{
						// With a ".mah" download, the flag is set as soon as the folder holds any
						// file. This skips the follow-up download further down.
						if (downloadExtension != ".xml" && !isNonXmlFileDownloaded)
						{
							isNonXmlFileDownloaded = true;
						}
						// Only the first .xml file found in directory order is used, and the match
						// ignores case.
						if (file.ToLower().EndsWith(".xml"))
						{
							downloadedXmlFile = file;
							break;
						}
					}
					if(string.IsNullOrEmpty(downloadedXmlFile) == false && File.Exists(downloadedXmlFile))
					{
                        // The technical data is read as Windows-1252, not UTF-8.
                        urlHandler.DownloadingResults = File.ReadAllText(downloadedXmlFile, Encoding.GetEncoding(1252));
					}
				}
				catch (Exception)
				{
					// for now we do nothing
				}

                // This throws an exception rather than returning null, so the caller sees it when
                // the XML has no direct child element named "ahu" (any case).
                if (string.IsNullOrEmpty(downloadedXmlFile) == false && File.Exists(downloadedXmlFile) && ContainAhu(downloadedXmlFile) == false)
                {
                    throw new Exception("The selected product is not a air handling unit." + Environment.NewLine + "Please verify that the air handling unit is selected.");

                }
            }

            if (retVal == false || string.IsNullOrEmpty(urlHandler.DownloadingResults))
            {
                return null;
            }

            // This needs at least one AHU in the result; First() below throws if there are none.
            AhuProject projectOut = AhuProject.DeserializeAhusAndComponents(urlHandler.DownloadingResults, knownTypes);

            string newPath = customerData.SessionGuid + "\\";
            projectOut.Ahus.First().DxfFileName = projectOut.Ahus.First().DxfFileName == string.Empty ? string.Empty : newPath + projectOut.Ahus.First().DxfFileName;
            projectOut.Ahus.ForEach(ahu => ahu.Childs.ForEach(child => child.DxfFileName = child.DxfFileName == string.Empty ? string.Empty : newPath + child.DxfFileName));

            if (projectOut != null)
            {
                foreach (var ahu in projectOut.Ahus)
                {
                    if (projectIn != null && projectIn.Ahus != null && projectIn.Ahus.Count > 0)
                    {
                        // Connection systems always come from the first AHU of the incoming
                        // project, whatever the order of the new AHUs.
                        ahu.CopyConnectionSystems(projectIn.Ahus[0]); // use from first existing ahu
                    }

                    ahu.CustomerData = customerData;
                    ahu.Childs.ForEach(child => child.CustomerData = customerData);
                    ahu.Vendor = ahu.CustomerData.Customer;
                }
            }

            foreach (var ahu in projectOut.Ahus)
            {
                ahu.CalculateDpMinMaxLimits();
            }

            // XML data has been successfully parsed.
            // Confirm that the result values can be overwritten.

            var id = projectOut.ID;
            // ConfirmProjectFileSaving may change id. The new id is applied only when an incoming
            // project with AHUs exists; otherwise projectOut keeps its own ID.
            ConfirmProjectFileSaving(Path.GetFileName(projectOut.ID), customerData, ref id);

            if (projectOut != null && projectIn != null && projectIn.Ahus != null && projectIn.Ahus.Count > 0)
            {
                projectOut.ID = id;
                foreach (var ahu in projectOut.Ahus)
                {
                    ahu.CopyConnectionSystems(projectIn.Ahus[0]); // use the same as ah currently has, also child's
                    ahu.CustomerData = customerData;
                    // Every AHU is re-parented to the confirmed id, so a later Open finds a GUID
                    // ParentID for the web route.
                    ahu.ParentID = id;
                    ahu.Childs.ForEach(child => child.CustomerData = customerData);
                }
            }

            if (!isNonXmlFileDownloaded)
            {
                // start the downloading
                var assistant = new Application.Download.DownLoadingAssistant
                {
                    DownloadUri = customerData.XMLDownloadUrl,
                    DownloadPath = Utils.GetApplicationTempPath(customerData.ApplicationName),
                    Project = projectOut
                };

                // The follow-up download uses the base temp path, not the session folder, and runs
                // only when no files came down with the XML.
                assistant.RunDownload();
            }

            return projectOut;
        }

        /// <summary>
        /// Does the parent xml file contain AHU element
        /// </summary>
        /// <param name="xmlFile">Full file name.</param>
        /// <returns></returns>
        private bool ContainAhu(string xmlFile)
        {
            var xRoot = XDocument.Load(xmlFile).Root;
            // Only direct children of the root are checked, and the name match ignores case.
            XElement ahu = xRoot?.Elements().FirstOrDefault(e => e.Name.ToString().ToLower() == "ahu");
            return ahu != null;
        }
    }
}
