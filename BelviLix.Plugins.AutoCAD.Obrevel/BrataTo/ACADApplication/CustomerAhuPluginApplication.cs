/*
 * Defines AutoCAD commands that insert, import, validate, update and view air handling units for
 * one customer setup, built on the AutoCADAhuPluginApplication base. The constructor fills the
 * shared CustomerData and the list of known serializable types. It then creates the connector
 * module that the insert and update paths use to exchange unit data with the external dimensioning
 * software. Each command first lets the updater take over, then may pick up a value that other
 * code left in the active document's UserData under "SYSP_PROJECT" or "SYSP_AHU", removing it once
 * read, before falling back to interactive selection. Exceptions inside a command are caught and
 * shown through ShowException.
 */
using Autodesk.AutoCAD.Runtime;
using BelviLix.Plugins;
using BelviLix.Plugins.AutoCAD;
using BelviLix.Plugins.AutoCAD.AHU;
using BelviLix.Plugins.AutoCAD.Obrevel.Properties;
using BelviLix.Plugins.AutoCAD.UI;
using BelviLix.Plugins.Updater;
using BrataTo.Common;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BelviLix.Plugins.MagiCOM;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using BelviLix.Plugins.Models.AHU;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Application.Views;
using System.Reflection;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using BelviLix.Plugins.Air.CalculationParameters;
using BelviLix.Plugins.Obrevel.ConnectionModule;
using BelviLix.Plugins.Application.ViewModels;

namespace BrataTo.ACADApplication
{
    public class CustomerAhuPluginApplication : AutoCADAhuPluginApplication, IExtensionApplication
    {
        /// <summary>
        /// These strings are the command names typed in AutoCAD; each CommandMethod attribute below
        /// binds one of them to a public method of this class.
        /// </summary>
        public const string ACAD_Command_Insert_AHU = "SYSP_INSERT";
        public const string ACAD_Command_Import_AHU = "SYSP_IMPORT";
        public const string ACAD_Command_Validate_AHU = "SYSP_VALIDATE";
        public const string ACAD_Command_Update_AHU = "SYSP_UPDATE";
        public const string ACAD_Command_ViewData = "SYSP_VIEW";

        private const string CustomerName = "Obrevel";
        private const string AhuDimensioningSoftwareName = "GalroTra";
        private const string pluginNamePostfix = " BelviLix plugin for AutoCAD";
        /// <summary>
        /// The composed name is CustomerName followed by the postfix, and it is passed to the base
        /// constructor, the updater and CustomerData, so all three report the same plugin name.
        /// </summary>
        private const string pluginName = "Obrevel" + pluginNamePostfix;

        /// <summary>
        /// The updater is built from the folder of the executing assembly, and this single instance
        /// is passed to CheckForUpdates at the start of every command.
        /// </summary>
        private readonly Updater updater = new Updater(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "mcaca", pluginName, "Obrevel", true);
        private GalroTraConnectorModule connectorModule;
        /// <summary>
        /// The constructor replaces this list. If setup throws before that, it stays empty, and the
        /// XML deserialization in the view command then has no extra types to resolve.
        /// </summary>
        private List<Type> knownTypes = new List<Type>();

        public CustomerAhuPluginApplication()
            : base(pluginName)
        {
            // Setup errors are shown instead of rethrown, so the instance is still created. Fields
            // assigned after the failing step keep their defaults, connectorModule included.
            try
            {
                CustomerData = CustomerData.CreateCustomerData(CustomerName, pluginName, "BrataTo", "BrataToData", string.Empty);
                CustomerData.ManufacturerId = "21837067-99d9-4f7a-a974-47cc8a753304";
                CustomerData.ModuleName = AhuDimensioningSoftwareName;
                CustomerData.RegistryFolder = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\ObreVel\GalroTra";
                // CustomerData is filled before anything else reads it, because the connector
                // module and every command receive this same object.
                CustomerData.Logo = Resources.Obrevel;

                CreatePluginRibbon();

                // Project types come first and unit types are appended, and this combined list is
                // what the import, view and connector code use to resolve serialized units.
                knownTypes = AhuProject.GetKnownTypes();
                knownTypes.AddRange(BelviLixAhu.GetKnownTypes());


                CustomerData.XMLDownloadUrl = "https://ahu-portal.example/Tempfiles/BelviLixSessions/";
                CustomerData.WebApplicationUrl = "https://ahu-portal.example/TabDialogs/ProjectInformation.aspx";

                //DEVELOPMENT
                int serverOption = 0;

                bool TESTServer = false;
                if (serverOption == 1)
                {
                    CustomerData.XMLDownloadUrl = "http://localhost:53726/Tempfiles/BelviLixSessions/";
                    CustomerData.WebApplicationUrl = "http://localhost:53726/TabDialogs/ProjectInformation.aspx";

                }
                else if (TESTServer)
                {
                    CustomerData.XMLDownloadUrl = "https://test-server.example/Tempfiles/BelviLixSessions/";
                    CustomerData.WebApplicationUrl = "https://test-server.example/TabDialogs/ProjectInformation.aspx";
                }
                // The session guid is generated once per instance, so every command run by this
                // instance shares it.
                CustomerData.SessionGuid = Guid.NewGuid();
                // The module is created last so that it receives the completed knownTypes list and
                // the finished CustomerData settings.
                connectorModule = new GalroTraConnectorModule(PluginName, knownTypes, false);
            }
            catch (System.Exception ex)
            {
                ShowException(ex, pluginName);
            }
        }

        [CommandMethod(ACAD_Command_Insert_AHU, CommandFlags.Modal | CommandFlags.Redraw | CommandFlags.Session)]
        public void CommandInsertAhu()
        {
            try
            {
                // A true result from CheckForUpdates ends the command before any drawing data is
                // read, and the same check opens every command here.
                if (CheckForUpdates(updater))
                {
                    return;
                }
                
                var validateSystems = false;
                // validateSystems is passed by reference, so the base method can change it, and
                // its final value becomes the first argument of ShowInstallDialog.
                var ahuData = CommandInsertAhu(ref validateSystems, CustomerData, true);
                bool? connectionSuccessful = true;
                // In Receive mode the units gathered from the drawing go to the dimensioning
                // software. The returned project, not ahuData, is what gets installed, and the out
                // parameter overwrites the initial true.
                var ahuDataWithDimensioningSoftware = connectorModule.OpenDimensioningSoftware(ahuData, CustomerData, ConnectionMode.Receive, out connectionSuccessful);
                // A null connection result counts as a failure just like false, and a missing or
                // empty unit list also ends the command with no message.
                if (connectionSuccessful == null || connectionSuccessful == false || ahuDataWithDimensioningSoftware == null  || ahuDataWithDimensioningSoftware.Ahus == null || ahuDataWithDimensioningSoftware.Ahus.Count == 0)
                {
                    return;
                }
                ShowInstallDialog(validateSystems, CustomerData, ahuDataWithDimensioningSoftware, InstallViewMode.Insert);
            }
            catch (System.Exception ex)
            {
                ShowException(ex, CustomerData.GetApplicationNameVersion());
            }
        }

        [CommandMethod(ACAD_Command_Import_AHU, CommandFlags.Modal | CommandFlags.Redraw | CommandFlags.Session)]
        public void CommandImportAhu()
        {
            try
            {
                if (CheckForUpdates(updater))
                {
                    return;
                }
                
                string sourceFile = string.Empty;
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Other code can preset a project file path under this key. It is removed after
                // reading so the next run prompts again, but if the stored value is null the key
                // stays and sourceFile remains empty.
                if (doc.UserData.ContainsKey("SYSP_PROJECT"))
                {
                    object value = doc.UserData["SYSP_PROJECT"];
                    if (value != null)
                    {
                        sourceFile = value.ToString();
                        doc.UserData.Remove("SYSP_PROJECT");
                    }
                }
                // An empty sourceFile makes ReadMahFile show a file dialog instead of opening a
                // preset path.
                CommandImportAhu(CustomerData, sourceFile);
            }
            catch (System.Exception ex)
            {
                ShowException(ex, CustomerData.GetApplicationNameVersion());
            }
        }

        [CommandMethod(ACAD_Command_Validate_AHU, CommandFlags.Modal | CommandFlags.Redraw | CommandFlags.Session)]
        public void CommandValidateAhu()
        {
            try
            {
                if (CheckForUpdates(updater))
                {
                    return;
                }

                BelviLixAhu ahu = null;
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc.UserData.ContainsKey("SYSP_AHU"))
                {
                    object value = doc.UserData["SYSP_AHU"];
                    if (value != null)
                    {
                        // Here the stored unit is read as JSON, whereas the view command reads the
                        // same key as XML with knownTypes.
                        ahu = JSonSerializeUtils.DeserializeObject<BelviLixAhu>(value.ToString());
                        doc.UserData.Remove("SYSP_AHU");
                    }
                }
                // With a preset unit, selection is skipped. The true argument asks the selection
                // helper to keep inlet and outlet separate.
                var ahus = CommandValidateAhu(CustomerData, true, ahu);
                if (ahus != null && ahus.Count > 0)
                {
                    // Units come back only when the user accepted the warning dialog, so a clean
                    // validation or a cancelled one never starts an update.
                    UpdateAhu(ahus);
                }
            }
            catch (System.Exception ex)
            {
                ShowException(ex, CustomerData.GetApplicationNameVersion());
            }
        }

        [CommandMethod(ACAD_Command_Update_AHU, CommandFlags.Modal | CommandFlags.Redraw | CommandFlags.Session)]
        public void CommandUpdateAhu()
        {
            try
            {
                if (CheckForUpdates(updater))
                {
                    return;
                }

                BaseBelviLixAhu ahu = null;
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc.UserData.ContainsKey("SYSP_AHU"))
                {
                    object value = doc.UserData["SYSP_AHU"];
                    if (value != null)
                    {
                        // The JSON is read as BelviLixAhu and stored in a BaseBelviLixAhu variable
                        // for the update list.
                        ahu = JSonSerializeUtils.DeserializeObject<BelviLixAhu>(value.ToString());
                        doc.UserData.Remove("SYSP_AHU");
                    }
                }
                // Without the key, the list holds one null entry rather than being empty, and the
                // base CommandUpdateAhu receives it as is.
                UpdateAhu(new List<BaseBelviLixAhu>() { ahu });
            }
            catch (System.Exception ex)
            {
                ShowException(ex, CustomerData.GetApplicationNameVersion());
            }
        }

        [CommandMethod(ACAD_Command_ViewData)]
        public void CommandViewData()
        {
            // *******************************************************************
            // This is function to view Ahu plug-in data, Not for Normal User
            // *******************************************************************
            try
            {
                if (CheckForUpdates(updater))
                {
                    return;
                }
                
                BaseBelviLixAhu ahu = null;
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc.UserData.ContainsKey("SYSP_AHU"))
                {
                    object value = doc.UserData["SYSP_AHU"];
                    if (value != null)
                    {
                        // The XML is read as BaseBelviLixAhu, and the knownTypes array lets
                        // derived unit types in the data be resolved.
                        ahu = XmlSerializeUtils.DeserializeObject<BaseBelviLixAhu>(value.ToString(), knownTypes.ToArray());
                        doc.UserData.Remove("SYSP_AHU");
                    }
                }


                // A null unit makes CommandViewAhu prompt for a selection in the drawing.
                CommandViewAhu(CustomerData, ahu);
            }
            catch (System.Exception ex)
            {
                ShowException(ex, CustomerData.GetApplicationNameVersion());
            }
        }
        
        /// <summary>
        /// CommandUpdateAhu in the base gathers the units, the connector sends them in Send mode,
        /// and CommandUpdateAhuPost receives both the original data and the returned data. Nothing
        /// further runs when the base returns null or no units.
        /// </summary>
        private void UpdateAhu(List<BaseBelviLixAhu> ahusToUpdate = null)
        {
            var ahuData = CommandUpdateAhu(ahusToUpdate, CustomerData, true);
            if (ahuData != null && ahuData.Ahus.Count > 0)
            {
                bool? connectionSuccessful;
                var ahuDataWithDimensioningSoftware = connectorModule.OpenDimensioningSoftware(ahuData, CustomerData, ConnectionMode.Send, out connectionSuccessful);
                // The same failure checks as in the insert command apply, so a null or false
                // connection result or an empty returned project ends the update silently.
                if (connectionSuccessful == null || connectionSuccessful == false || ahuDataWithDimensioningSoftware == null || ahuDataWithDimensioningSoftware.Ahus == null || ahuDataWithDimensioningSoftware.Ahus.Count == 0)
                {
                    return;
                }
                CommandUpdateAhuPost(ahuData, ahuDataWithDimensioningSoftware, CustomerData);
            }
        }
        
        private List<BaseBelviLixAhu> CommandValidateAhu(CustomerData customerData, bool separateInletAndOutlet, BaseBelviLixAhu selectedUnit)
        {
            // Validation relies on BelviLix for AutoCAD being loaded, and its presence is checked
            // against a minimum version number.
            if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400, true))
            {
                var allUnits = new List<BaseBelviLixAhu>();
                if (selectedUnit == null)
                {
                    // The prompt title uses customerData.Customer. An empty or null selection ends
                    // with a message instead of reaching the checks below.
                    allUnits = BelviLixMgr.SelectBelviLixAhuOrComponent("Select " + customerData.Customer + " air handling unit", true, customerData, false, separateInletAndOutlet);
                    if (allUnits == null || allUnits.Count == 0)
                    {
                        System.Windows.MessageBox.Show("There is not found any " + customerData.Customer + " part. Validate command will be cancelled.", customerData.GetApplicationNameVersion());
                        return null;
                    }
                }
                else
                {
                    // A preset unit bypasses the selection prompt, so only that one unit is
                    // checked.
                    allUnits.Add(selectedUnit);
                }
                // The cast throws for a unit that is not a BelviLixAhu. The exception reaches the
                // command's catch block and is shown to the user.
                if (allUnits.Find(ahu => !((BelviLixAhu)ahu).IsConnectedToDucts()) != null)
                {
                    System.Windows.MessageBox.Show("The selected air handling unit is not connected to ducts. Please connect the air handling unit to ducts. Validate command will be cancelled.", customerData.GetApplicationNameVersion());
                    return null;
                }

                // The calculation check runs only after every unit passed the duct check. The
                // first unit that fails decides which message is shown.
                if (allUnits.Find(ahu => !((BelviLixAhu)ahu).IsCalculated()) != null)
                {
                    System.Windows.MessageBox.Show("The selected air handling unit is not calculated. Please balance ductwork before running this feature. Validate command will be cancelled.", customerData.GetApplicationNameVersion());
                    return null;
                }

                var warningTexts = new List<string>();
                // Each unit's Validate results are appended in selection order into one warning
                // list.
                allUnits.ForEach(a => warningTexts.AddRange(a.Validate(customerData, true)));
                if (warningTexts.Count > 0)
                {
                    // Warnings are separated by a blank line, so the two warnings "A" and "B" are
                    // displayed as "A", an empty line, then "B".
                    var dialogResult = new WarningView { DataContext = string.Join("\n\n", warningTexts.ToArray()) }.ShowDialog();
                    // ShowDialog returns a nullable bool. Only true returns the units, and false
                    // or null falls through to the final return null.
                    if (dialogResult == true)
                    {
                        return allUnits;
                    }
                }
                else
                {
                    // With no warnings the user is told the unit matches, and null is still
                    // returned, so no update follows.
                    System.Windows.MessageBox.Show("Selected air handling unit matches to the requirements of the ductworks.", customerData.GetApplicationNameVersion());
                }
            }
            else
            {
                System.Windows.MessageBox.Show("Validate air handling unit feature is not supported. It's available only if BelviLix for AutoCAD is loaded.", customerData.GetApplicationNameVersion());
            }
            return null;
        }

        private void CommandViewAhu(CustomerData customerData, BaseBelviLixAhu unit)
        {
            // The project starts empty and gets either the selected units or the single preset
            // unit.
            var ahuProject = new AhuProject();
            
            if (unit == null)
            {
                // Unlike validation, this prompt uses ManufacturerName in its title and passes
                // different selection flags, and an empty selection returns without a message.
                var units = BelviLixMgr.SelectBelviLixAhuOrComponent("Select " + customerData.ManufacturerName + " air handling unit", false, CustomerData, true, false);
                if (units == null || units.Count == 0)
                {
                    return;
                }

                ahuProject.Ahus.AddRange(units);
            }
            else
            {
                ahuProject.Ahus.Add(unit); 
            }
            // View mode always passes true as the first argument and InstallViewMode.ViewOnly.
            ShowInstallDialog(true, CustomerData, ahuProject, InstallViewMode.ViewOnly);
        }

        private void CommandImportAhu(CustomerData customerData, string projectFile)
        {
            // Unlike validation, import continues when the loaded check fails, and the result is
            // only passed on to ShowInstallDialog.
            var isBelviLixLoaded = MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400, true);
            // ReadMahFile returns null only when the file dialog is cancelled. An empty project
            // throws instead, and that exception reaches the command's catch block.
            var ahuData = ReadMahFile(customerData, knownTypes, projectFile);
            if (ahuData != null)
            {
                var referenceAhu = new BelviLixAhu();
                referenceAhu.CustomerData = customerData;
                referenceAhu.InitializeProperties();
                // Only the first unit's part type is checked. A fresh BelviLixAhu supplies the
                // expected type after InitializeProperties, and the comparison ignores case.
                BelviLixAhu ahu = ahuData.Ahus[0] as BelviLixAhu;
                // The part types "AHU" and "ahu" match after ToLower. A null first unit, a unit of
                // another type or an empty part type rejects the whole file.
                if (ahu == null || string.IsNullOrEmpty(ahu.MagiPartType) || !ahu.MagiPartType.ToLower().Equals(referenceAhu.MagiPartType.ToLower()))
                {
                    System.Windows.MessageBox.Show("This file is not compatible for " + customerData.ApplicationName + ". Import command will be cancelled.", customerData.GetApplicationNameVersion());
                    return;
                }
                ShowInstallDialog(isBelviLixLoaded, customerData, ahuData, InstallViewMode.Insert);
            }
        }
        
        /// <summary>
        /// Each .mah file is opened as a zip archive and all its entries are extracted into the
        /// application temp folder. The last .xml entry found across all files is the one converted
        /// into the project.
        /// </summary>
        private AhuProject ReadMahFile(CustomerData customerData, List<Type> knownTypes, string projectFile)
        {
            AhuProject data = null;
            var fileNames = new List<string>();
            // The dialog is shown only when no path was preset. Multiselect is left at its
            // default, so FileNames holds the single chosen file.
            if (string.IsNullOrEmpty(projectFile))
            {
                var dialog = new OpenFileDialog();
                dialog.Filter = "BelviLix Ahu File (*.mah)|*.mah";
                var dialogresult = dialog.ShowDialog();
                // ShowDialog returns a nullable bool here, and only an explicit false is treated
                // as a cancel.
                if (dialogresult == false)
                {
                    return null;
                }
                fileNames = dialog.FileNames.ToList();
            }
            else
            {
                fileNames.Add(projectFile);
            }
            var tempFolder = Utils.GetApplicationTempPath(customerData.ApplicationName);
            var xmlFilePath = string.Empty;

            foreach (var file in fileNames)
            {
                // A path that does not exist is skipped without a message.
                if (File.Exists(file))
                {
                    using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Read))
                    {
                        foreach (var entry in zip.Entries)
                        {
                            // The safe path is computed before extraction, so an entry pointing
                            // outside the temp folder throws before anything from it is written.
                            var entryPath = GetEntryExtractionPath(tempFolder, entry.FullName);
                            if (entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                            {
                                xmlFilePath = entryPath;
                            }
                            
                            
                            // Existing files with the same name are overwritten, so leftovers from
                            // earlier imports are replaced.
                            entry.ExtractToFile(entryPath, true);
                        }
                    }
                }
            }
            data = AhuProject.ConvertXmlToProject(xmlFilePath, null, knownTypes, customerData);
            if (data == null || data.Ahus == null || data.Ahus.Count == 0)
            {
                // Missing units raise an exception here; null is never returned from this point.
                throw new System.Exception("Selected file didn't contain any air handling unit.");
            }
            return data;
        }

        /// <summary>
        /// Resolves an entry name against the base folder and rejects any result outside it. With
        /// base C:\Temp\App, the entry "..\x.xml" resolves to C:\Temp\x.xml, which lacks the prefix
        /// C:\Temp\App\, so an IOException is thrown.
        /// </summary>
        private static string GetEntryExtractionPath(string baseFolder, string entryName)
        {
            // An empty or null base folder falls back to the current directory.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            var fullPath = Path.GetFullPath(Path.Combine(basePath, entryName));
            // The trailing separator keeps a sibling folder such as C:\Temp\AppOther from passing
            // the check for C:\Temp\App.
            var prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            // The comparison ignores case, in line with Windows paths.
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("File entry '" + entryName + "' is outside of the extraction folder.");
            }
            return fullPath;
        }

        private void CreatePluginRibbon()
        {
        }
    }
}
