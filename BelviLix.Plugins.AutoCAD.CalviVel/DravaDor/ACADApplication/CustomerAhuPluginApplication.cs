/*
 * Registers AutoCAD commands that insert, import, validate, update and view air handling units and
 * axial fans, and builds the two ribbon panels that expose them. Each unit command first asks
 * CheckForUpdates whether to stop. It then calls GenerateCustomerData, which rebuilds
 * CustomerData, knownTypes and the connector module with a new session GUID. GetCustomerData pairs
 * this data with a clone under a second module name. When the first selected unit belongs to that
 * clone, the unit is serialized into the document's UserData under SYSP_AHU and a SYSP_* command
 * is queued instead. Other units go through the connector module, which opens the dimensioning
 * software and returns a changed project for the install dialog or the base update steps. Fan
 * commands delegate to a ConfiguratorApplication, and the UI language code is kept per user in the
 * registry.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using BelviLix.Plugins;
using BelviLix.Plugins.AutoCAD;
using BelviLix.Plugins.AutoCAD.AHU;
using BelviLix.Plugins.AutoCAD.Ribbon;
using BelviLix.Plugins.AutoCAD.UI;
using BelviLix.Plugins.AutoCAD.CalviVel.Properties;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;
using BelviLix.Plugins.CalviVel.ConnectionModule;
using BelviLix.Plugins.Updater;
using System.Collections.Generic;
using BelviLix.Plugins.Application.ViewModels;
using BelviLix.Plugins.Application.Views;
using BelviLix.Plugins.MagiCOM;
using BelviLix.Plugins.Plugin_Utils;
using Utils = BelviLix.Plugins.Utils;
using BelviLix.Plugins.Application.AHU;
using Registry = Autodesk.AutoCAD.Runtime.Registry;
using Exception = System.Exception;

namespace DravaDor.ACADApplication
{
    public class CustomerAhuPluginApplication : AutoCADAhuPluginApplication, IExtensionApplication
    {
        /// <summary>
        /// Command names registered through CommandMethod below and reused as the ribbon command
        /// IDs in CreatePluginRibbon, so a rename here changes both the typed command and its
        /// button.
        /// </summary>
        public const string ACAD_Command_Insert_Topvex_AHU = "SYSC_INSERT_TOPVEX";
        public const string ACAD_Command_Import_Topvex_AHU = "SYSC_IMPORT_TOPVEX";
        public const string ACAD_Command_Validate_AHU = "SYSC_VALIDATE";
        public const string ACAD_Command_Update_AHU = "SYSC_UPDATE";
        public const string ACAD_Command_ViewData = "SYSC_VIEW";
        public const string ACAD_Command_Insert_AxialFan = "SYSC_INSERT_AXIAL_FAN";
        public const string ACAD_Command_Update_AxialFan = "SYSC_UPDATE_AXIAL_FAN";
        public const string ACAD_Command_Import_AxialFan = "SYSC_IMPORT_AXIAL_FAN";
        public const string ACAD_Command_View_AxialFan = "SYSC_VIEW_AXIAL_FAN";

        /// <summary>
        /// Passed to the Updater and used in GenerateCustomerData for the customer data and the
        /// HKEY_LOCAL_MACHINE registry folder.
        /// </summary>
        private const string CustomerName = "Obrevel";
        private const string AhuDimensioningSoftwareName = "CalviVel";
        /// <summary>
        /// Also appended to the clone's module name in GetCustomerData, so both application names
        /// end with this suffix.
        /// </summary>
        private const string PluginNamePostfix = " BelviLix plugin for AutoCAD";
        private const string ThisPluginName = AhuDimensioningSoftwareName + PluginNamePostfix;
        /// <summary>
        /// Passed to the Updater and appended as the last segment of the per-user registry key
        /// built by GetRegistryKeyCU.
        /// </summary>
        private const string platform = "mcaca";

        /// <summary>
        /// Replaced on every GenerateCustomerData call; it opens the dimensioning software for
        /// insert and update and supplies the plugin UI path.
        /// </summary>
        private CalviVelWebConnectorModule connectorModule;

        /// <summary>
        /// Built once per instance from the folder that holds this assembly; every unit command
        /// hands it to CheckForUpdates before doing any other work.
        /// </summary>
        private readonly Updater updater = new Updater(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), platform, ThisPluginName, CustomerName, true);

        /// <summary>
        /// Types the serializers need for the project and unit classes; refilled by
        /// GenerateCustomerData and passed to the connector, the .mah reader and the XML view
        /// hand-off.
        /// </summary>
        private List<Type> knownTypes = new List<Type>();

        /// <summary>
        /// The constructor already fills CustomerData, knownTypes and connectorModule, which is
        /// what lets the fan commands use a freshly created instance.
        /// </summary>
        public CustomerAhuPluginApplication() : base(ThisPluginName)
        {
            GenerateCustomerData();
        }

        public override void Initialize()
        {
            // Base initialization runs first, and customer data is rebuilt before the culture is
            // read because GetRegistryKeyCU reads CustomerData.PluginRegistryKey.
            base.Initialize();
            GenerateCustomerData();
            // GetCurrentCulture creates the registry key with "en" when it is missing;
            // ChangeUiCulture then writes the code back and rebuilds the ribbon.
            ChangeUiCulture(GetCurrentCulture());
            CreatePluginRibbon();
        }

        /// <summary>
        /// The Session flag runs the command in the application context rather than inside a single
        /// document's command context.
        /// </summary>
        [CommandMethod(ACAD_Command_Insert_Topvex_AHU, CommandFlags.Session)]
        public void CommandInsertAhu()
        {
            try
            {
                // When CheckForUpdates returns true the command ends here, before customer data is
                // rebuilt or anything is selected.
                if (CheckForUpdates(updater))
                    return;
                GenerateCustomerData();
                bool validateSystems = false;
                // The override below builds a one-unit project and reports through validateSystems
                // whether ductwork data was collected.
                var ahuProject = CommandInsertAhu(ref validateSystems, CustomerData, true);
                bool? success = true;
                // The out value replaces the initial true, and the project returned by the
                // connector replaces the one built above.
                ahuProject = connectorModule.OpenDimensioningSoftware(ahuProject, CustomerData, ConnectionMode.OpenInCAD_Insert, out success);
                // A null or false result, or a project with no units, ends the command without a
                // message; only a project with at least one unit reaches the install dialog.
                if (success == null || success == false || ahuProject == null || ahuProject.Ahus == null || ahuProject.Ahus.Count == 0)
                {
                    return;
                }
                ShowInstallDialog(validateSystems, CustomerData, ahuProject, InstallViewMode.Insertion);
            }
            catch (Exception ex)
            {
                // Errors from any step, including the update check and the dimensioning software,
                // are shown to the user instead of reaching AutoCAD.
                ShowException(ex, CustomerData.GetApplicationNameVersion());
            }
        }

        [CommandMethod(ACAD_Command_Import_Topvex_AHU, CommandFlags.Session)]
        public void CommandImportAhu()
        {
            try
            {
                if (CheckForUpdates(updater))
                    return;
                GenerateCustomerData();
                // The list holds two entries, this plugin's data and the clone from
                // GetCustomerData, so units of either module can be matched.
                var customerDataList = GetCustomerData(CustomerData);
                // Resolves to the private overload below, which takes the list and knownTypes.
                CommandImportAhu(customerDataList, knownTypes);
            }
            catch (Exception ex)
            {
                ShowException(ex, CustomerData.GetApplicationNameVersion());
            }
        }

        [CommandMethod(ACAD_Command_Validate_AHU, CommandFlags.Session)]
        public void CommandValidateAhu()
        {
            List<BaseBelviLixAhu> selectedAhus = null;
            try
            {
                if (CheckForUpdates(updater))
                    return;
                GenerateCustomerData();
                var customerDataList = GetCustomerData(CustomerData);
                // The private overload returns null whenever validation stops or the warnings
                // dialog is declined, so only units cleared for update reach the branch below.
                selectedAhus = CommandValidateAhu(customerDataList, true);
                if (selectedAhus != null && selectedAhus.Count > 0)
                {
                    // Units whose module name contains "GalroTra" belong to the second entry
                    // from GetCustomerData. They are handed to the SYSP_VALIDATE command through
                    // UserData instead of being updated here.
                    if (selectedAhus.First().CustomerData.ModuleName.Contains("GalroTra"))
                    {
                        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                        string serializedAhu = JSonSerializeUtils.SerializeObject(selectedAhus.FirstOrDefault());
                        doc.UserData.Add("SYSP_AHU", serializedAhu);
                        // The command is queued in the active document and runs after this command
                        // returns; the trailing space submits it as Enter would. Only the first
                        // selected unit is serialized.
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.SendStringToExecute("SYSP_VALIDATE ", true, false, true);
                    }
                    else
                    {
                        // Runs this plugin's own update flow, which opens the dimensioning
                        // software in update mode; see UpdateAhu.
                        UpdateAhu(selectedAhus);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowException(ex, CustomerData.GetApplicationNameVersion());
            }
        }

        [CommandMethod(ACAD_Command_Update_AHU, CommandFlags.Session)]
        public void CommandUpdateAhu()
        {
            try
            {
                if (CheckForUpdates(updater))
                    return;
                GenerateCustomerData();
                var customerDataList = GetCustomerData(CustomerData);
                // Selection accepts units of both entries in the list, and the prompt names
                // CustomerData.Customer.
                List<BaseBelviLixAhu> updateAhus = BelviLixMgr.SelectBelviLixAhuOrComponent("Select " + CustomerData.Customer + " air handling unit", true, customerDataList, false, true);
                if (updateAhus != null && updateAhus.Count > 0)
                {
                    // GalroTra units are passed to SYSP_UPDATE through UserData. Other units go
                    // through this plugin's own update flow.
                    if (updateAhus.First().CustomerData.ModuleName.Contains("GalroTra"))
                    {
                        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                        string serializedAhu = JSonSerializeUtils.SerializeObject(updateAhus.FirstOrDefault());
                        doc.UserData.Add("SYSP_AHU", serializedAhu);
                        // The route depends on the first selected unit alone, and only that unit
                        // is serialized into the hand-off.
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.SendStringToExecute("SYSP_UPDATE ", true, false, true);
                    }
                    else
                    {
                        UpdateAhu(updateAhus);
                    }                   
                }

            }
            catch (Exception ex)
            {
                ShowException(ex, CustomerData.GetApplicationNameVersion());
            }
        }

        /// <summary>
        /// This command has no Session flag, unlike the unit commands above, so it runs in the
        /// document context.
        /// </summary>
        [CommandMethod(ACAD_Command_ViewData)]
        public void CommandViewData()
        {
            try
            {
                if (CheckForUpdates(updater))
                    return;
                GenerateCustomerData();
                var customerDataList = GetCustomerData(CustomerData);
                var selectedAhus = BelviLixMgr.SelectBelviLixAhuOrComponent("Select " + CustomerData.Customer + " air handling unit", true, customerDataList, false, true);
                if (selectedAhus != null && selectedAhus.Count > 0)
                {
                    if (selectedAhus.First().CustomerData.ModuleName.Contains("GalroTra"))
                    {
                        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                        // Unlike the validate and update hand-offs, this one serializes the unit
                        // as XML with knownTypes instead of JSON.
                        string serializedAhu = XmlSerializeUtils.SerializeObject(selectedAhus.First(), knownTypes.ToArray());
                        doc.UserData.Add("SYSP_AHU", serializedAhu);
                        doc.SendStringToExecute("SYSP_VIEW ", true, false, true);
                    }
                    else
                    {
                        // Only the first selected unit is shown, and passing it means
                        // CommandViewAhu asks for no second selection.
                        CommandViewAhu(CustomerData, selectedAhus.First());
                    }
                }
            }
            catch (Exception ex)
            {
                ShowException(ex, CustomerData.GetApplicationNameVersion());
            }
        }

        [CommandMethod(ACAD_Command_Insert_AxialFan)]
        public void CommandInsertAxialFan()
        {
            // A separate instance is built so that its constructor creates customer data and a
            // connector module, from which the configurator's UI path is taken.
            CustomerAhuPluginApplication ahuApplication = new CustomerAhuPluginApplication();
            var app = new ConfiguratorApplication(ahuApplication.GetPluginUiPath());
            try
            {
                app.CommandInsertFan(false);
            }
            catch (Exception ex)
            {
                // Errors here are reported with the new instance's customer data.
                ahuApplication.ShowException(ex, ahuApplication.CustomerData.GetApplicationNameVersion());
            }
        }

        [CommandMethod(ACAD_Command_Update_AxialFan)]
        public void CommandUpdateAxialFan()
        {
            CustomerAhuPluginApplication ahuApplication = new CustomerAhuPluginApplication();
            var app = new ConfiguratorApplication(ahuApplication.GetPluginUiPath());
            // Same setup as the insert handler; errors are reported with this instance's
            // CustomerData.
            try
            {
                app.CommandUpdateFan();
            }
            catch (Exception ex)
            {
                ShowException(ex, CustomerData.GetApplicationNameVersion());
            }
        }

        [CommandMethod(ACAD_Command_Import_AxialFan)]
        public void CommandImportAxialFan()
        {
            CustomerAhuPluginApplication ahuApplication = new CustomerAhuPluginApplication();
            var app = new ConfiguratorApplication(ahuApplication.GetPluginUiPath());
            // Same setup as the other fan commands; only the configurator call differs.
            try
            {
                app.CommandImportFan();
            }
            catch (Exception ex)
            {
                ShowException(ex, CustomerData.GetApplicationNameVersion());
            }
        }

        [CommandMethod(ACAD_Command_View_AxialFan)]
        public void CommandViewAxialFan()
        {
            CustomerAhuPluginApplication ahuApplication = new CustomerAhuPluginApplication();
            var app = new ConfiguratorApplication(ahuApplication.GetPluginUiPath());
            // Same setup as the other fan commands; only the configurator call differs.
            try
            {
                app.CommandViewFan();
            }
            catch (Exception ex)
            {
                ShowException(ex, CustomerData.GetApplicationNameVersion());
            }
        }


        /// <summary>
        /// Overrides the base step; separateInletAndOutlet is passed on unchanged to the ductwork
        /// selection.
        /// </summary>
        public override AhuProject CommandInsertAhu(ref bool validateSystems, CustomerData customerData, bool separateInletAndOutlet)
        {
            // Every insertion gets a new session GUID, written onto the caller's customer data
            // object.
            customerData.SessionGuid = Guid.NewGuid();
            AhuProject ahuProject = new AhuProject();
            PluginAhu ahu = new PluginAhu();
            ahu.CustomerData = customerData;
            // The project holds exactly one unit at this point, and the ductwork selection below
            // fills in that unit.
            ahuProject.Ahus.Add(ahu);
            validateSystems = false;
            // Ductwork airflows and pressure drops are collected only when BelviLix for AutoCAD is
            // loaded at the required version. Otherwise validateSystems stays false and the
            // install dialog runs without system data.
            if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400, true))
            {
                try
                {
                    // The user may pick ductwork or press Esc to continue without data; either way
                    // validateSystems becomes true once this call returns.
                    BelviLixMgr.GetAirFlowsAndPressureDrops("Select all ductworks for air handling unit and hit Enter"
                                                           + " or continue without data by pressing Esc button", ahuProject.Ahus[0], customerData, separateInletAndOutlet);
                }
                catch (BelviLix.Plugins.ApplicationException ex)
                {
                    // The exception goes on to the command's catch block, where it is shown, so
                    // validateSystems never reaches true.
                    throw ex;
                }

                validateSystems = true;
            }
            return ahuProject;
        }

        /// <summary>
        /// Depends on connectorModule, which GenerateCustomerData sets in the constructor.
        /// </summary>
        public string GetPluginUiPath()
        {
            return connectorModule.GetPluginUiPath();
        }

        /// <summary>
        /// With no unit given, the user selects units of this plugin's module and all of them are
        /// shown; a given unit is shown alone.
        /// </summary>
        private void CommandViewAhu(CustomerData customerData, BaseBelviLixAhu unit = null)
        {
            AhuProject ahuProject = new AhuProject();
            if (unit == null)
            {
                var units = BelviLixMgr.SelectBelviLixAhuOrComponent("Select " + customerData.ManufacturerName + " air handling unit", false, CustomerData, true, false);
                if (units == null || units.Count == 0)
                    return;

                ahuProject.Ahus.AddRange(units);
            }
            else
            {
                ahuProject.Ahus.Add(unit);
            }

            // Opens in view mode with validateSystems true.
            ShowInstallDialog(true, CustomerData, ahuProject, InstallViewMode.View);
        }

        private void CommandImportAhu(List<CustomerData> customerDataList, List<Type> knownTypes)
        {
            // Decides whether the install dialog validates systems; the import itself goes ahead
            // either way.
            var loadedInAcad = MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400, true);
            var customerData = customerDataList.FirstOrDefault();
            string projectFile = string.Empty;
            // projectFile receives the path of the chosen .mah file; a null project means the file
            // dialog was cancelled, and then nothing happens.
            var ahuProject = ReadMahFile(customerData, knownTypes, ref projectFile);            
            if (ahuProject != null)
            {
                // IDs ending in "DVF" in any letter case, for example "P-12dvf", are handed to
                // SYSP_IMPORT with the file path instead of being imported here.
                if (ahuProject.ID.EndsWith("DVF", StringComparison.OrdinalIgnoreCase))
                {
                    Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc.UserData.ContainsKey("SYSP_PROJECT"))
                    {
                        // Removing an earlier value first lets the Add below succeed when a
                        // previous import left the key in place.
                        doc.UserData.Remove("SYSP_PROJECT");
                    }
                    doc.UserData.Add("SYSP_PROJECT", projectFile);
                    doc.SendStringToExecute("SYSP_IMPORT ", true, false, true);
                    return;
                }
                // This is the first list entry, this plugin's own data, never the clone.
                customerData = customerDataList.ToArray()[0];
                BelviLixAhu belviLixAhu = new BelviLixAhu();
                belviLixAhu.CustomerData = customerData;
                // A unit initialized from this customer data supplies the expected MagiPartType
                // for the comparison below.
                belviLixAhu.InitializeProperties();
                BelviLixAhu fileBelviLixAhu = ahuProject.Ahus[0] as BelviLixAhu;
                // The first unit in the file must be a BelviLixAhu whose MagiPartType equals the
                // expected one, ignoring case ("abc" matches "ABC"); otherwise import stops with a
                // message.
                if (fileBelviLixAhu == null || string.IsNullOrEmpty(fileBelviLixAhu.MagiPartType) ||
                    !fileBelviLixAhu.MagiPartType.ToLower().Equals(belviLixAhu.MagiPartType.ToLower()))
                {
                    MessageBox.Show("This file is not compatible for " + customerData.ApplicationName + ". Import command will be cancelled.",
                        customerData.GetApplicationNameVersion());
                    return;
                }
                // The file's project is shown in insertion mode.
                ShowInstallDialog(loadedInAcad, customerData, ahuProject, InstallViewMode.Insertion);
            }
        }

        /// <summary>
        /// Lets the user pick a .mah file and reads it as a ZIP archive. Its entries are unpacked
        /// into the application's temp folder, and the extracted XML is converted into a project.
        /// </summary>
        private AhuProject ReadMahFile(CustomerData customerData, List<Type> knownTypes, ref String projectFile)
        {
            AhuProject ahuProject = null;            
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog { Filter = "BelviLix Ahu File (*.mah)|*.mah" };
            if (fileDialog.ShowDialog() == false)
                return null;

            var acadTempFolder = Utils.GetApplicationTempPath(customerData.ApplicationName);
            // Resolving "." yields an absolute folder path. The trailing separator is added so
            // that the prefix test below cannot match a sibling such as "Temp\AppX" when the
            // folder is "Temp\App".
            var extractFolder = Path.GetFullPath(Path.Combine(acadTempFolder, "."));
            if (!extractFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                extractFolder += Path.DirectorySeparatorChar;
            }
            var xmlPath = string.Empty;
            foreach (var fileName in fileDialog.FileNames)
            {
                if (File.Exists(fileName))
                {
                    // If several files or several .xml entries are processed, projectFile and
                    // xmlPath keep the last ones.
                    projectFile = fileName;
                    using (var archive = System.IO.Compression.ZipFile.Open(fileName, System.IO.Compression.ZipArchiveMode.Read))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            // Each entry path is resolved against the temp folder; a name with
                            // ".." segments that resolves outside it fails the prefix test and is
                            // not extracted.
                            var entryPath = Path.GetFullPath(Path.Combine(acadTempFolder, entry.FullName));
                            if (!entryPath.StartsWith(extractFolder, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            if (entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                            {
                                xmlPath = entryPath;
                            }
                            // An existing file with the same name in the temp folder is
                            // overwritten.
                            entry.ExtractToFile(entryPath, true);
                        }
                    }
                }
            }

            // Conversion uses the known types and the given customer data; an archive without an
            // .xml entry leaves xmlPath empty.
            ahuProject = AhuProject.ConvertXmlToProject(xmlPath, null, knownTypes, customerData);

            // A null result, or one without units, throws, and the import command shows that
            // message as an error.
            if (ahuProject == null || ahuProject.Ahus == null || ahuProject.Ahus.Count == 0)
            {
                throw new Exception("Selected file didn't contain any air handling unit.");
            }

            return ahuProject;
        }


        /// <summary>
        /// Returns the selected units only when the caller should go on to update them, which
        /// happens for GalroTra units or when the warnings dialog is confirmed. Every other
        /// outcome shows a message and returns null.
        /// </summary>
        private List<BaseBelviLixAhu> CommandValidateAhu(List<CustomerData> customerDataList, bool separateInletAndOutlet = false)
        {
            if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400, true))
            {
                // Prompts and messages use the first entry's Customer; the null-conditional leaves
                // that part empty for an empty list.
                string header = "Select " + customerDataList.FirstOrDefault()?.Customer + " air handling unit";
                var selectedAhus = BelviLixMgr.SelectBelviLixAhuOrComponent(header, true, customerDataList, false, separateInletAndOutlet);
                if (selectedAhus == null || selectedAhus.Count == 0)
                {
                    MessageBox.Show("There is not found any " + customerDataList.FirstOrDefault()?.Customer + " part. Validate command will be cancelled.");
                    return null;
                }
                // GalroTra units skip the connection and calculation checks; those checks need
                // the casts to BelviLixAhu below.
                if (selectedAhus.First().CustomerData.ModuleName.Contains("GalroTra"))
                {
                    return selectedAhus;
                }

                // Find returns the first failing unit, so one unconnected unit cancels the whole
                // selection; the cast expects every unit to be a BelviLixAhu.
                if (selectedAhus.Find(ahu => !((BelviLixAhu)ahu).IsConnectedToDucts()) != null)
                {
                    MessageBox.Show(
                        "The selected air handling unit is not connected to ducts. Please connect the air handling unit to ducts." +
                        " Validate command will be cancelled.");
                    return null;
                }

                if (selectedAhus.Find(ahu => !((BelviLixAhu)ahu).IsCalculated()) != null)
                {
                    MessageBox.Show(
                        "The selected air handling unit is not calculated. Please balance ductwork before running this feature. Validate command will be cancelled.");
                    return null;
                }

                List<string> warningTexts = new List<string> { };
                // Every unit is validated against the first unit's customer data, and the warnings
                // of all units are gathered into one list.
                selectedAhus.ForEach(a => { warningTexts.AddRange(a.Validate(selectedAhus.FirstOrDefault()?.CustomerData, true)); });
                if (warningTexts.Count > 0)
                {
                    // Warnings are joined with a blank line between each one for display.
                    WarningView simpleTextView = new WarningView { DataContext = string.Join("\n\n", warningTexts.ToArray()) };
                    bool? dialogResult = simpleTextView.ShowDialog();
                    // Only an explicit true from the dialog returns the units; any other close
                    // falls through to return null.
                    if (dialogResult != null && dialogResult.Value)
                    {
                        return selectedAhus;
                    }
                }
                else
                {

                    // With no warnings, this message is shown and null is returned, so nothing is
                    // updated.
                    MessageBox.Show("Selected air handling unit matches to the requirements of the ductworks.",
                        customerDataList.FirstOrDefault()?.GetApplicationNameVersion());
                }
            }
            else
            {
                MessageBox.Show("Validate air handling unit feature is not supported. It's available only if BelviLix for AutoCAD is loaded.",
                    customerDataList.FirstOrDefault()?.GetApplicationNameVersion());
            }
            return null;
        }

        /// <summary>
        /// Returns the plugin's own customer data first, followed by a clone of it retargeted to
        /// GalroTra. The clone has its own XRecord names, application name and module name, so
        /// the original is never changed.
        /// </summary>
        private List<CustomerData> GetCustomerData(CustomerData customerData)
        {
            // Cloning keeps the four assignments below from altering the caller's object.
            CustomerData projectCustomerData = (CustomerData)ObjectCloneUtils.Clone(customerData);
            // For Customer "Obrevel" the XRecord names become "BrataTo" and
            // "BrataToData".
            projectCustomerData.XRecordApplicationName = "BrataTo";
            projectCustomerData.XRecordVariableName = "BrataToData";
            projectCustomerData.ApplicationName = "GalroTra" + PluginNamePostfix;
            projectCustomerData.ModuleName = "GalroTra";
            // Callers treat the first entry as this plugin's own data, so the order matters.
            return new List<CustomerData> { customerData, projectCustomerData };
        }

        private void GenerateCustomerData()
        {
            try
            {
                // The XRecord application and variable names are the dimensioning software name
                // with "BelviLixPlugin" and "BelviLixPluginData" appended.
                CustomerData = CustomerData.CreateCustomerData(CustomerName, ThisPluginName, AhuDimensioningSoftwareName + "BelviLixPlugin",
                    AhuDimensioningSoftwareName + "BelviLixPluginData", string.Empty);
                CustomerData.RegistryFolder = @"HKEY_LOCAL_MACHINE\SOFTWARE\" + CustomerName;
                CustomerData.ManufacturerId = "21837067-99d9-4f7a-a974-47cc8a753304";
                CustomerData.ModuleName = AhuDimensioningSoftwareName;
                CustomerData.Logo = Resources.Obrevel;
                // Each airflow system (supply, outdoor, exhaust, extract) gets an arrow image and
                // a color; each image name carries the same RGB triple as its color, for example
                // 200, 18, 19 for supply.
                CustomerData.ArrowRightSupply = "arrow_right_RGB_200_18_19.png";
                CustomerData.ArrowRightOutdoor = "arrow_right_RGB_0_170_230.png";
                CustomerData.ArrowRightExhaust = "arrow_right_RGB_230_120_0.png";
                CustomerData.ArrowRightExtract = "arrow_right_RGB_245_212_0.png";
                CustomerData.SupplySystemColor = Color.FromRgb(200, 18, 19);
                CustomerData.OutdoorSystemColor = Color.FromRgb(0, 170, 230);
                CustomerData.ExhaustSystemColor = Color.FromRgb(230, 120, 0);
                CustomerData.ExtractSystemColor = Color.FromRgb(245, 212, 0);
                CustomerData.PluginRegistryKey = @"SOFTWARE\CalviVel\BelviLix plugin";
                CustomerData.ConfiguratorWebAppUrlRegValue = "ConfiguratorUrl";
                CustomerData.ConfiguratorApiUrlRegValue = "ApiUrl";
                // knownTypes is replaced by the project types followed by the unit types.
                knownTypes = AhuProject.GetKnownTypes();
                knownTypes.AddRange(BelviLixAhu.GetKnownTypes());
                CustomerData.SchemaNames = null;
                CustomerData.XMLDownloadUrl = string.Empty;
                // The fallback address is handed to GetConfiguratorUrl, whose result becomes the
                // web application URL.
                CustomerData.WebApplicationUrl = CustomerData.GetConfiguratorUrl("https://webapp.example/login");
                CustomerData.SessionGuid = Guid.NewGuid();
                CustomerData.ServerInvokes = true;
                // The connector is recreated with the new knownTypes, so it and the .mah reader
                // use the same list.
                connectorModule = new CalviVelWebConnectorModule(ThisPluginName, knownTypes);
            }
            catch (Exception ex)
            {
                // The error is shown under the plugin name, and fields keep whatever was assigned
                // before the throw.
                ShowException(ex, ThisPluginName);
            }
        }

        private void UpdateAhu(List<BaseBelviLixAhu> ahusToUpdate = null)
        {
            // The base step builds the project from the given units; a null or empty result ends
            // the update without a message.
            AhuProject ahuProject = base.CommandUpdateAhu(ahusToUpdate, CustomerData, true);           
            if (ahuProject != null && ahuProject.Ahus.Count > 0)
            {
                // Validation runs before the dimensioning software opens, with its last argument
                // false.
                this.ValidateAhu(ahuProject, CustomerData, false);

                bool? success;
                AhuProject updatedProject = connectorModule.OpenDimensioningSoftware(ahuProject, CustomerData, ConnectionMode.OpenInCAD_Update, out success);

                // A failed, cancelled or empty reply leaves the drawing unchanged and shows
                // nothing.
                if (success == null || success == false || updatedProject == null || updatedProject.Ahus == null || updatedProject.Ahus.Count == 0)
                {
                    return;
                }
                // The post step receives both the project that was sent and the one returned.
                base.CommandUpdateAhuPost(ahuProject, updatedProject, CustomerData);
            }
        }

        #region Plugin Ribbon settings

        /// <summary>
        /// Returns -1 for an empty code without touching the registry or the ribbon; otherwise
        /// returns 0.
        /// </summary>
        private int ChangeUiCulture(string cultureCode)
        {
            if (string.IsNullOrEmpty(cultureCode))
            {
                return -1;
            }

            // The key is opened for writing, or created when it does not exist yet.
            Autodesk.AutoCAD.Runtime.RegistryKey regKey = Registry.CurrentUser.OpenSubKey(GetRegistryKeyCU(), true);
            if (regKey == null)
            {
                regKey = Registry.CurrentUser.CreateSubKey(GetRegistryKeyCU());
            }

            regKey?.SetValue("LanguageCode", cultureCode);
            regKey?.Close();
            Registry.CurrentUser.Close();

            // The existing panel is removed before a new one is created from CreatePluginRibbon.
            RemoveRibbon();
            CreatePluginRibbon();
            return 0;
        }

        private string GetRegistryKeyCU()
        {
            // For example, "SOFTWARE\CalviVel\BelviLix plugin" becomes "SOFTWARE\CalviVel\BelviLix
            // plugin\mcaca" under HKEY_CURRENT_USER.
            return CustomerData.PluginRegistryKey + "\\" + platform;
        }

        private void RemoveRibbon()
        {
            // Any exception during removal is swallowed, so a missing ribbon or panel does not
            // stop the culture change.
            try
            {
                if (Autodesk.Windows.ComponentManager.Ribbon != null)
                {
                    // The panel to remove is named by the first command in CustomerData.Commands.
                    CommandData commandData = CustomerData.Commands.FirstOrDefault();
                    if (commandData != null && !string.IsNullOrEmpty(commandData.PanelName))
                        RemovePluginRibbonPanel(commandData.PanelName);
                }
            }
            catch (Exception)
            {
            }
        }

        private void RemovePluginRibbonPanel(string panelName)
        {
            Autodesk.Windows.RibbonControl ui = Autodesk.Windows.ComponentManager.Ribbon;
            // The active tab is saved because the plugin tab is activated during removal; it is
            // restored at the end.
            Autodesk.Windows.RibbonTab previousTab = ui.ActiveTab;
            // This is only a placeholder, replaced by the matching tab; it is never added to the
            // ribbon.
            Autodesk.Windows.RibbonTab pluginTab = new Autodesk.Windows.RibbonTab { Name = AhuDimensioningSoftwareName, Title = AhuDimensioningSoftwareName, Id = AhuDimensioningSoftwareName };

            bool found = false;
            // The plugin tab is matched by its "BelviLix Plugins" title. If no such tab exists,
            // the method returns without changing the active tab.
            foreach (Autodesk.Windows.RibbonTab tab in ui.Tabs)
            {
                if (tab.Title != "BelviLix Plugins")
                    continue;
                pluginTab = tab;
                found = true;
                break;
            }
            if (!found)
                return;
            pluginTab.IsActive = true;

            Autodesk.Windows.RibbonPanelSource panelSource = new Autodesk.Windows.RibbonPanelSource { Title = panelName };
            Autodesk.Windows.RibbonPanel newPanel = new Autodesk.Windows.RibbonPanel();
            newPanel.Source = panelSource;

            // Only the first panel with a matching title is removed; the loop breaks right after
            // Remove, before the enumerator moves on.
            foreach (Autodesk.Windows.RibbonPanel panel in pluginTab.Panels)
            {
                if (panel.Source.Title != panelName)
                    continue;
                pluginTab.Panels.Remove(panel);
                break;
            }
            ui.ActiveTab = previousTab;
        }
        /// <summary>
        /// Reads the stored language code; if the key does not exist yet, it is created holding
        /// "en", which is returned.
        /// </summary>
        private string GetCurrentCulture()
        {
            string currentCulture = "en";

            Autodesk.AutoCAD.Runtime.RegistryKey regKey = Registry.CurrentUser.OpenSubKey(GetRegistryKeyCU(), true);
            if (regKey == null)
            {
                regKey = Registry.CurrentUser.CreateSubKey(GetRegistryKeyCU());
                regKey?.SetValue("LanguageCode", currentCulture);
            }
            else
            {
                currentCulture = regKey.GetValue("LanguageCode").ToString();
            }

            regKey?.Close();
            Registry.CurrentUser.Close();
            return currentCulture;
        }

        private void CreatePluginRibbon()
        {
            // The first entry is a SYSP_* command that this class does not register; the other
            // five use the unit command names above.
            List<RibbonCommandData> commands = new List<RibbonCommandData>
            {
                new RibbonCommandData("SYSP_INSERT", "Insert Geniox AHU", "Insert Geniox air handling unit from GalroTra.", "Insert Geniox air handling unit." ,
                    Resources.InsertGeniox32x32, Resources.InsertGeniox16x16, Resources.ObrevelRibbon),
                new RibbonCommandData(ACAD_Command_Insert_Topvex_AHU, LocalizedLanguage.str_Command_Insert_Topvex_AHU_Name,
                    string.Format(LocalizedLanguage.str_Command_Insert_Topvex_AHU_Description, AhuDimensioningSoftwareName),
                    LocalizedLanguage.str_Command_Insert_Topvex_AHU_Tooltip, Resources.Insert32x32, Resources.Insert16x16, Resources.ObrevelRibbon),
                new RibbonCommandData(ACAD_Command_Import_Topvex_AHU, LocalizedLanguage.str_Command_Import_Topvex_AHU_Name,
                    LocalizedLanguage.str_Command_Import_Topvex_AHU_Description, LocalizedLanguage.str_Command_Import_Topvex_AHU_Tooltip, Resources.Import32x32, Resources.Import16x16,
                    Resources.ObrevelRibbon),
                new RibbonCommandData(ACAD_Command_Validate_AHU, LocalizedLanguage.str_Command_Validate_Topvex_AHU_Name,
                    LocalizedLanguage.str_Command_Validate_Topvex_AHU_Description, LocalizedLanguage.str_Command_Validate_Topvex_AHU_Tooltip, Resources.Validate32x32,
                    Resources.Validate16x16, Resources.ObrevelRibbon),
                new RibbonCommandData(ACAD_Command_Update_AHU, LocalizedLanguage.str_Command_Update_Topvex_AHU_Name,
                    LocalizedLanguage.str_Command_Update_Topvex_AHU_Description, LocalizedLanguage.str_Command_Update_Topvex_AHU_Tooltip, Resources.Update32x32,
                    Resources.Update16x16, Resources.ObrevelRibbon),
                new RibbonCommandData(ACAD_Command_ViewData, LocalizedLanguage.str_Command_View_Topvex_AHU_Name,
                    LocalizedLanguage.str_Command_View_Topvex_AHU_Description, LocalizedLanguage.str_Command_View_Topvex_AHU_Tooltip, Resources.View32x32, Resources.View16x16,
                    Resources.ObrevelRibbon)
            };

            // The unit commands form one panel; the third constructor argument differs between
            // this panel and the fan panel.
            RibbonApplication ribbonApplication = new RibbonApplication(CustomerData.ManufacturerName, commands, "BrataTo");
            ribbonApplication.CreateRibbonPanel();
            List<RibbonCommandData> commandsAxialFan = new List<RibbonCommandData>() {
                    new RibbonCommandData(ACAD_Command_Insert_AxialFan, LocalizedLanguage.str_Command_Insert_AxialFan,
                        string.Format(LocalizedLanguage.str_Command_Insert_AxialFan_Description, AhuDimensioningSoftwareName),
                        LocalizedLanguage.str_Command_Insert_AxialFan_Tooltip, Resources.InsertAxialFan32x32, Resources.InsertAxialFan16x16, Resources.ObrevelRibbon),
                new RibbonCommandData(ACAD_Command_Update_AxialFan, LocalizedLanguage.str_Command_Update_AxialFan,
                        string.Format(LocalizedLanguage.str_Command_Update_AxialFan_Description, AhuDimensioningSoftwareName),
                        LocalizedLanguage.str_Command_Update_AxialFan_Tooltip, Resources.UpdateAxialFan32x32, Resources.UpdateAxialFan16x16, Resources.ObrevelRibbon),
                new RibbonCommandData(ACAD_Command_Import_AxialFan, LocalizedLanguage.str_Command_Import_AxialFan,
                        string.Format(LocalizedLanguage.str_Command_Import_AxialFan_Description, AhuDimensioningSoftwareName),
                        LocalizedLanguage.str_Command_Import_AxialFan_Tooltip, Resources.ImportAxialFan32x32, Resources.ImportAxialFan16x16,
                        Resources.ObrevelRibbon),
                new RibbonCommandData(ACAD_Command_View_AxialFan, LocalizedLanguage.str_Command_View_AxialFan,
                        string.Format(LocalizedLanguage.str_Command_View_AxialFan_Description, AhuDimensioningSoftwareName),
                        LocalizedLanguage.str_Command_View_AxialFan_Tooltip, Resources.ViewAxialFan32x32, Resources.ViewAxialFan16x16, Resources.ObrevelRibbon) };

            // The four fan commands form a second panel, created after the unit panel.
            RibbonApplication ribbonApplicationAxialFan = new RibbonApplication(CustomerData.ManufacturerName, commandsAxialFan, "CalviVelAxialFans");
            ribbonApplicationAxialFan.CreateRibbonPanel();
        }
        #endregion
    }
}
