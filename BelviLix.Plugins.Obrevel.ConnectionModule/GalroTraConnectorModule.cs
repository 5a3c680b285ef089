/*
 * Starts an external air handling unit dimensioning program and passes it a pipe-separated
 * argument string. The program path is a folder read from the registry with "DnWin.exe" appended,
 * and that path goes to the base class together with the project, customer data and mode. The
 * arguments come from GetArgumentsForDimensioningProgram, which the base class calls. The
 * arguments name the host, the module's version and the operation, and carry airflow and
 * pressure-drop values gathered from every unit in the project.
 */
using System.Collections.Generic;
using System.Reflection;
using BelviLix.Plugins.Application.ConnectionModule;
using BelviLix.Plugins.Application.Models;
using BelviLix.Plugins.Application.ViewModels;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;

namespace BelviLix.Plugins.Obrevel.ConnectionModule
{
    public class GalroTraConnectorModule : Win32ConnectorModule
    {
        /// <summary>
        /// Chooses the first argument token: true gives "revitplugin", false gives "acadplugin".
        /// </summary>
        private bool revit;

        public GalroTraConnectorModule(string dimensioningProgramName, List<System.Type> knownTypes, bool revitApplication)
            : base("GalroTra", knownTypes)
        {
            revit = revitApplication;
        }

        public virtual AhuProject OpenDimensioningSoftware(AhuProject projectIn, CustomerData customerData, ConnectionMode mode, out bool? retVal)
        {
            string galroTraInstallationFolder = string.Empty;

            Registry.ReadString(customerData.RegistryFolder + "\\Any Version", "LastInstalledVersionFolder", ref galroTraInstallationFolder);

            // The executable name is appended with no separator, so the stored folder value has to
            // end with a path separator.
            galroTraInstallationFolder = galroTraInstallationFolder + "DnWin.exe";

            return base.OpenDimensioningSoftware(projectIn, customerData, mode, out retVal, galroTraInstallationFolder);
        }

        protected override string GetArgumentsForDimensioningProgram(AhuProject projectIn, ConnectionMode mode, string xmlFileName)
        {
            string fileName = string.Empty;
            string executeParameters = string.Empty;

            string airFlowSupply = string.Empty;
            string pressureDropSupply = string.Empty;
            string airFlowExtract = string.Empty;
            string pressureDropExtract = string.Empty;
            string pressureDropExhaust = string.Empty;
            string pressureDropOutdoor = string.Empty;
            const char separator = '|';

            PluginAhu ahu = new PluginAhu();
            // With no units in the project, a fresh PluginAhu supplies ParentID, Name and ID, and
            // every value field stays empty.
            if (projectIn.Ahus.Count > 0)
            {
                ahu = projectIn.Ahus[0];
                // Each unit can overwrite the values of earlier ones, so the last non-zero value
                // wins. With supply airflows 500, 0 and 300, "300" is sent.
                foreach (var ahuTemp in projectIn.Ahus)
                {
                    FillIfHaveNoZeroValue(ref airFlowSupply, ahuTemp, "AirFlowSupply_ls");
                    FillIfHaveNoZeroValue(ref pressureDropSupply, ahuTemp, "PressureDropSupply_Pa");
                    FillIfHaveNoZeroValue(ref airFlowExtract, ahuTemp, "AirFlowExtract_ls");
                    FillIfHaveNoZeroValue(ref pressureDropExtract, ahuTemp, "PressureDropExtract_Pa");
                    FillIfHaveNoZeroValue(ref pressureDropExhaust, ahuTemp, "PressureDropExhaust_Pa");
                    FillIfHaveNoZeroValue(ref pressureDropOutdoor, ahuTemp, "PressureDropOutdoor_Pa");
                }
            }

            // The host token comes first and has no key; every later field is preceded by '|'.
            executeParameters += this.revit ? "revitplugin" : "acadplugin";
            executeParameters += separator + "version=" + Assembly.GetCallingAssembly().GetName().Version.ToString();
            executeParameters += separator + "operation_type=";
            // Any mode other than New is sent as "open".
            executeParameters += mode == ConnectionMode.New ? "new" : "open";

            if (mode == ConnectionMode.Open)
            {
                // Only Open mode sets a project file and product code, both taken from the first
                // unit; otherwise "project_file=" stays empty.
                fileName = ahu.ParentID;
                executeParameters += separator + "product_code=" + ahu.Name;
            }

            // Keys are always written, even with empty values, for example
            // "supply_airflow=|supply_pressure_drop=...".
            executeParameters += separator + "supply_airflow=" + airFlowSupply;
            executeParameters += separator + "supply_pressure_drop=" + pressureDropSupply;
            executeParameters += separator + "extract_airflow=" + airFlowExtract;
            executeParameters += separator + "extract_pressure_drop=" + pressureDropExtract;
            executeParameters += separator + "exhaust_pressure_drop=" + pressureDropExhaust;
            executeParameters += separator + "outdoor_pressure_drop=" + pressureDropOutdoor;
            executeParameters += separator + "xml_file=" + xmlFileName;
            executeParameters += separator + "project_file=" + fileName;
            executeParameters += separator + "ahu_id=" + ahu.ID;

            return executeParameters;
        }

        private void FillIfHaveNoZeroValue(ref string value, PluginAhu ahu, string propertyKey)
        {
            // Values within 0.001 of zero count as unset. A value that passes is read again as a
            // string, so its own text is what gets sent.
            if (System.Math.Abs(ahu.Properties.GetPropertyValue<double>(propertyKey)) > 0.001)
            {
                value = ahu.Properties.GetPropertyValue<string>(propertyKey);
            }
        }
    }
}
