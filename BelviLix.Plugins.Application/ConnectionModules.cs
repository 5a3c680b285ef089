using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;
using BelviLix.Plugins.Models.Ventilation;

namespace BelviLix.Plugins.Application.ConnectionModule
{
    // Connects a sizing program that runs on the desktop and exchanges the project through an XML file.
    public abstract class Win32ConnectorModule
    {
        protected readonly string dimensioningProgramName;
        protected readonly List<Type> knownTypes;

        protected Win32ConnectorModule(string dimensioningProgramName, List<Type> knownTypes)
        {
            this.dimensioningProgramName = dimensioningProgramName;
            this.knownTypes = knownTypes;
        }

        // Writes the project to an XML file, runs the program with the arguments for it as one argument, and reads the project
        // that the program writes back to the same file. Exit code 0 means the user accepted the result. As with the web configurator,
        // each unit read takes the connection systems of the first sent unit and its pressure drop limits.
        public AhuProject OpenDimensioningSoftware(AhuProject projectIn, CustomerData customerData, ConnectionMode mode, out bool? retVal, string dimensioningProgramPath)
        {
            if (!File.Exists(dimensioningProgramPath))
            {
                throw new FileNotFoundException("Cannot find the " + dimensioningProgramName + " program.", dimensioningProgramPath);
            }
            string xmlFile = Utils.GetApplicationTempPath(customerData.ApplicationName) + customerData.SessionGuid + ".xml";
            WriteProject(projectIn, xmlFile);
            var startInfo = new ProcessStartInfo(dimensioningProgramPath, "\"" + GetArgumentsForDimensioningProgram(projectIn, mode, xmlFile) + "\"") { UseShellExecute = false };
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                retVal = process.ExitCode == 0;
            }
            if (retVal != true)
            {
                return null;
            }
            AhuProject projectOut = AhuProject.ConvertXmlToProject(xmlFile, null, knownTypes, customerData);
            if (projectIn.Ahus.Count > 0)
            {
                projectOut.Ahus.ForEach(ahu => ahu.CopyConnectionSystems(projectIn.Ahus[0]));
            }
            return projectOut;
        }

        protected abstract string GetArgumentsForDimensioningProgram(AhuProject projectIn, ConnectionMode mode, string xmlFileName);

        // The form that AhuProject.ConvertXmlToProject reads: the project id on the root, each unit an "ahu" element.
        private void WriteProject(AhuProject project, string xmlFile)
        {
            var root = new XElement("project", new XAttribute("id", project.ID ?? string.Empty));
            var serializer = new XmlSerializer(typeof(PluginAhu), null, knownTypes.ToArray(), new XmlRootAttribute("ahu"), string.Empty);
            foreach (PluginAhu ahu in project.Ahus)
            {
                var unit = new XDocument();
                using (XmlWriter writer = unit.CreateWriter())
                {
                    serializer.Serialize(writer, ahu);
                }
                root.Add(unit.Root);
            }
            new XDocument(root).Save(xmlFile);
        }
    }

    // Connects a web configurator that runs in the plug-in's web UI program.
    public abstract class WebConnectorModule
    {
        public const string PluginUiFileName = "BelviLix.PluginWebUI.exe";

        protected readonly string dimensioningProgramName;
        protected readonly List<Type> knownTypes;
        protected ConnectionMode connectionMode;

        protected WebConnectorModule(string dimensioningProgramName, List<Type> knownTypes)
        {
            this.dimensioningProgramName = dimensioningProgramName;
            this.knownTypes = knownTypes;
        }

        public abstract AhuProject OpenDimensioningSoftware(AhuProject projectIn, CustomerData customerData, ConnectionMode mode, out bool? retVal, string specialName = "", string specialValue = "", bool callerIsRevitPlugin = false, string downloadExtension = ".mah");

        // The web UI program sits beside the plug-in assemblies.
        public string GetPluginUiPath()
        {
            return Path.Combine(Path.GetDirectoryName(typeof(WebConnectorModule).Assembly.Location), PluginUiFileName);
        }

        // The project id becomes the GUID that names the project file, or stays when it is a GUID itself, or else a new GUID,
        // so the units re-parented to it are opened on the web again.
        public void ConfirmProjectFileSaving(string fileName, CustomerData customerData, ref string id)
        {
            if (!Guid.TryParse(Path.GetFileNameWithoutExtension(fileName), out Guid guid) && !Guid.TryParse(id, out guid))
            {
                guid = Guid.NewGuid();
            }
            id = guid.ToString();
        }
    }
}

namespace BelviLix.Plugins.Application.Ventilation
{
    // Connects a product configurator for the ventilation commands.
    public abstract class VentilationConnectionModule
    {
        public abstract Fan StartInsertFanOperation(string pluginPlatform, Version pluginVersion, string applicationName, ConnectionMode connMode, FanDuctData ductData, AirDeviceVariant existingVariant = null);

        public abstract AirDevice StartImportAirDeviceOperation(string filePath);

        public abstract AirDevice StartInsertOperation(Version pluginVersion, string applicationName, int operation);
    }
}
