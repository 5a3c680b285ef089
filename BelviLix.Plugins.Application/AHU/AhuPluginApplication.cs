using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;
using Microsoft.Win32;

namespace BelviLix.Plugins.Application.AHU
{
    // The air handling unit commands that do not depend on the CAD platform.
    public abstract class AhuPluginApplication : PluginApplication
    {
        protected AhuPluginApplication(string pluginName) : base(pluginName)
        {
        }

        // The count of updated units per update action.
        public Dictionary<UpdateActions, int> UpdateCounts { get; } = new Dictionary<UpdateActions, int>();

        public abstract void CommandViewAhu(CustomerData customerData);

        // True when the user confirmed the update of the original units with the units of projectOut.
        public abstract bool OpenUpdateDialog(List<PluginAhu> originalAhus, AhuProject projectOut, CustomerData customerData);

        // A project with one new unit of the customer, in a new session.
        public virtual AhuProject CommandInsertAhu(ref bool validateSystems, CustomerData customerData, bool separateInletAndOutlet)
        {
            customerData.SessionGuid = Guid.NewGuid();
            validateSystems = false;
            var project = new AhuProject();
            project.Ahus.Add(new PluginAhu { CustomerData = customerData });
            return project;
        }

        // The project of a picked .mah file, unpacked into the application's temp folder; null when no file is picked.
        public virtual AhuProject CommandImportAhu(CustomerData customerData, List<Type> knownTypes)
        {
            var dialog = new OpenFileDialog { Filter = "BelviLix Ahu File (*.mah)|*.mah" };
            if (dialog.ShowDialog() != true)
            {
                return null;
            }
            string folder = Path.GetFullPath(Utils.GetApplicationTempPath(customerData.ApplicationName));
            string xmlPath = null;
            using (ZipArchive archive = ZipFile.OpenRead(dialog.FileName))
            {
                foreach (ZipArchiveEntry entry in archive.Entries.Where(e => e.Name.Length > 0))
                {
                    // Entries that would land outside the temp folder are skipped.
                    string path = Path.GetFullPath(Path.Combine(folder, entry.FullName));
                    if (path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        entry.ExtractToFile(path, true);
                        xmlPath = entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? path : xmlPath;
                    }
                }
            }
            AhuProject project = AhuProject.ConvertXmlToProject(xmlPath, null, knownTypes, customerData);
            if (project == null || project.Ahus.Count == 0)
            {
                throw new Exception("Selected file didn't contain any air handling unit.");
            }
            return project;
        }

        // Warnings for the units whose ductwork doesn't match them are shown; true when there are none.
        public bool ValidateAhu(AhuProject project, CustomerData customerData, bool checkAirFlows)
        {
            List<string> warnings = project.Ahus.SelectMany(ahu => ahu.Validate(customerData, checkAirFlows)).ToList();
            if (warnings.Count > 0)
            {
                MessageBox.Show(string.Join("\n\n", warnings), customerData.GetApplicationNameVersion(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return warnings.Count == 0;
        }

        // Each unit of the drawing is paired with its updated copy, which replaces it; when the components change they are
        // all created again. The user confirms the update in the update dialog.
        public bool CommandUpdateAhuPost(AhuProject original, AhuProject updated, CustomerData customerData)
        {
            foreach (PluginAhu ahu in original.Ahus)
            {
                PluginAhu pair = FindPairBySystemType(ahu, updated.Ahus);
                if (pair == null)
                {
                    continue;
                }
                pair.UpdateAction = UpdateActions.Replace;
                if (MapComponentsToAhu(ahu, pair))
                {
                    pair.Childs.ForEach(component => component.UpdateAction = UpdateActions.Remove);
                }
            }
            return OpenUpdateDialog(original.Ahus, updated, customerData);
        }

        // The candidate whose connections have the same system types as the original's, else the first candidate.
        public PluginAhu FindPairBySystemType(PluginAhu original, List<PluginAhu> candidates)
        {
            string systemTypes = SystemTypes(original);
            return candidates.Find(candidate => SystemTypes(candidate) == systemTypes) ?? candidates.FirstOrDefault();
        }

        // True when components need creating again: one is marked Remove or the new unit has more.
        protected virtual bool MapComponentsToAhu(PluginAhu selectedAhu, PluginAhu newAhu)
        {
            return selectedAhu.Childs.Exists(component => component.UpdateAction == UpdateActions.Remove) || newAhu.Childs.Count > selectedAhu.Childs.Count;
        }

        // False when the unit or component could not be installed; the error is shown.
        public bool InstallProduct(PluginAhu ahuOrComponent)
        {
            try
            {
                return ahuOrComponent.Install();
            }
            catch (Exception ex)
            {
                ShowException(ex, ahuOrComponent.CustomerData?.GetApplicationNameVersion() ?? PluginName);
                return false;
            }
        }

        public void UpdateStatistics(PluginAhu ahu)
        {
            UpdateCounts.TryGetValue(ahu.UpdateAction, out int count);
            UpdateCounts[ahu.UpdateAction] = count + 1;
        }

        // Clears the customer data, so it must come after the temp files are cleared.
        public void Close()
        {
            CustomerData = null;
        }

        private static string SystemTypes(PluginAhu ahu)
        {
            return string.Join("|", ahu.Connections.Select(c => c.SystemType?.ToLowerInvariant()).Distinct().OrderBy(type => type));
        }
    }
}
