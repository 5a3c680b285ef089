/*
 * Sorts the packs of a remote plugin or localization list into three groups: packs that can be
 * newly installed, packs that update an installed product, and packs already installed. Installed
 * product GUIDs come from the machine's uninstall registry keys and from program-specific value
 * names under a vendor registry key. Each pack is then filtered by CPU architecture, by program
 * name and version range, and by disciplines. Location, the selected program fields and
 * Disciplines must be set before CheckPlugins or CheckLocalizations, which rebuild the result
 * lists on every call.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Microsoft.Win32;

namespace BelviLix.PluginManager.PluginManagerLib
{
    public class InstallPackCompare
    {
        #region Properties
        /// <summary>
        /// Compared exactly with each ProgramVersion.ProgramName, and used by ReadInstalled to
        /// choose which registry value names to read.
        /// </summary>
        public String SelectedProgram { get; set; }
        /// <summary>
        /// Expected as digits with an optional dotted hotfix, such as "23.1"; see VersionMatch.
        /// </summary>
        public String SelectedProgramVersion { get; set; }
        /// <summary>
        /// "aca to RIM" version that uses the same plugins. Currently only Revit is suported.
        /// </summary>
        public String SelectedPlatformVersion { get; set; }
        /// <summary>
        /// Must contain the list names "plugins" and "localizations" used below; a missing name
        /// throws KeyNotFoundException.
        /// </summary>
        public Location Location { get; set; }
        /// <summary>
        /// Null is replaced by an empty list when discipline matching first runs.
        /// </summary>
        public IList<String> Disciplines { get; set; }

        public IList<InstallPack> AvailablePlugins { get; set; }
        public IList<InstallPack> UpdatedPlugins { get; set; }
        public IList<InstallPack> InstalledPlugins { get; set; }
        #endregion

        #region Public methods
        /// <summary>
        /// With ignoreWinReg the registry is not read: every architecture- and program-compatible
        /// pack goes to AvailablePlugins, disciplines are not checked, and the other two lists stay
        /// empty. Otherwise packs without a normalized Id are skipped. Compatible packs with a
        /// matching discipline are then sorted by whether their Id, or one of their Replaces GUIDs,
        /// is installed.
        /// </summary>
        public void CheckPlugins(bool ignoreWinReg = false)
        {
            AvailablePlugins = new List<InstallPack>();
            UpdatedPlugins = new List<InstallPack>();
            InstalledPlugins = new List<InstallPack>();
            IList<InstallPack> allAvailablePlugins = InstallPackReader.ReadPluginUpdates(Location.ListURLs["plugins"]);
            if(ignoreWinReg)
            {
                foreach (InstallPack plugin in allAvailablePlugins)
                {
                    if (CheckCompability(plugin))
                    {
                        AvailablePlugins.Add(plugin);
                    }
                }
            }
            else
            {
                IList<String> installed = ReadInstalled();
                foreach (InstallPack plugin in allAvailablePlugins)
                {
                    if (plugin.Id != null)
                    {
                        if (!installed.Contains(plugin.Id))
                        {
                            if (CheckCompability(plugin) && DisciplineMatch(plugin.Disciplines))
                            {
                                if (plugin.Replaces == null || plugin.Replaces.Count == 0)
                                {
                                    AvailablePlugins.Add(plugin);
                                }
                                else
                                {
                                    // A pack whose replaced products are not installed is offered
                                    // as a fresh install. When several listed GUIDs are installed,
                                    // only the first one in Replaces is recorded.
                                    String replaceGuid = CheckReplacements(installed, plugin);
                                    if (replaceGuid != String.Empty)
                                    {
                                        plugin.PreviousInstallGuid = replaceGuid;
                                        UpdatedPlugins.Add(plugin);
                                    }
                                    else
                                    {
                                        AvailablePlugins.Add(plugin);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Already installed packs are reported only when they are still
                            // compatible and match a discipline.
                            if (installed.Contains(plugin.Id) && CheckCompability(plugin) && DisciplineMatch(plugin.Disciplines))
                            {
                                InstalledPlugins.Add(plugin);
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Works like the registry branch of CheckPlugins over the "localizations" list, but
        /// compatibility ignores CPU architecture and installed entries are not collected.
        /// </summary>
        public void CheckLocalizations()
        {
            AvailablePlugins = new List<InstallPack>();
            UpdatedPlugins = new List<InstallPack>();
            IList<InstallPack> localizatons = InstallPackReader.ReadPluginUpdates(Location.ListURLs["localizations"]);
            IList<String> installed = ReadInstalled();
            foreach (InstallPack localization in localizatons)
            {
                if (localization.Id != null && !installed.Contains(localization.Id) && CheckLocaleCompability(localization) && DisciplineMatch(localization.Disciplines))
                {
                    if (localization.Replaces == null || localization.Replaces.Count == 0)
                    {
                        AvailablePlugins.Add(localization);
                    }
                    else
                    {
                        String replaceGuid = CheckReplacements(installed, localization);
                        if (replaceGuid != String.Empty)
                        {
                            localization.PreviousInstallGuid = replaceGuid;
                            UpdatedPlugins.Add(localization);
                        }
                        else
                        {
                            AvailablePlugins.Add(localization);
                        }
                    }
                }
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Returns the named string value, or empty when the key is missing. A value of non-string
        /// type comes back as null, which ReadInstalled filters out.
        /// </summary>
        private string GetBelviLixConnectGuid(string key, string name)
        {
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key);
            if (regKey != null)
            {
                string guid = regKey.GetValue(name, string.Empty) as string;
                regKey.Close();

                return guid;
            }

            return string.Empty;
        }
        

        /// <summary>
        /// Lists the value names of the key, or an empty list when the key does not exist.
        /// </summary>
        private IList<String> GetBelviLixConnectRegistryValueNames(string key)
        {
            IList<string> valueNames = new List<string>();
            
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key);
            if (regKey != null)
            {
                valueNames = regKey.GetValueNames();
                regKey.Close();
            }
            
            return valueNames;
        }
        
        /// <summary>
        /// Collects upper-cased GUID subkey names from the uninstall key and, in a 64-bit process,
        /// also from its Wow6432Node counterpart. It then adds GUIDs stored under the vendor key
        /// for the selected program.
        /// </summary>
        private IList<String> ReadInstalled()
        {
            List<String> installed = new List<String>();
            String subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            installed.AddRange(GetGuidSubKeyList(subKey));
            if (Commons.Is64BitProcess)
            {
                subKey = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                installed.AddRange(GetGuidSubKeyList(subKey));
            }
            
            // The connect installations are more beneficial to check than windows installations, however
            // we do not want to check each key to every time so we need to estimate what kind of information
            // we need to read from the registry. As the select program and select platform program values are
            // given as properties we can predict which are needed by the program.
            IList<string> connectValueNames = GetBelviLixConnectRegistryValueNames(@"SOFTWARE\Welvidor Oy\DalneNex Connect");
            // The value name is built from the program: version "23.1" gives "GuidForAca2023",
            // platform version "2021" gives "GuidForRev2021", and any other program leaves just
            // "GuidFor". A program version shorter than two characters makes Substring throw.
            string findValueName = "GuidFor";
            switch(SelectedProgram)
            {
                case "AutoCAD":
                case "mcaca":
                findValueName += "Aca";
                // There can be version numbers xx.3.2.1.x any of which needs to be checked
                // therefore constructing the value name would be inaccurate if only the first
                // part is taken for consideration
                if (!string.IsNullOrEmpty(SelectedProgramVersion))
                {
                    findValueName += "20" + SelectedProgramVersion.Substring(0, 2);
                }
                break;
                case "Revit":
                case "mcrev":
                findValueName += "Rev";
                if (!string.IsNullOrEmpty(SelectedPlatformVersion))
                {
                    findValueName += SelectedPlatformVersion;
                }
                break;
            }

            // Names are matched by substring after a "Bundle" or "Current" prefix, so "GuidForRev"
            // with no platform version matches every such entry. Empty GUID values are dropped.
            installed.AddRange(connectValueNames.Where(valueName => valueName.Contains("Bundle" + findValueName) || valueName.Contains("Current" + findValueName))
                               .Select(valueName => this.GetBelviLixConnectGuid(@"SOFTWARE\Welvidor Oy\DalneNex Connect", valueName))
                               .Where(connectGuid => !string.IsNullOrEmpty(connectGuid)));

            return installed;
        }
        
        
        /// <summary>
        /// A 64-bit process accepts packs marked "64-bit", marked "All" or unmarked; a 32-bit
        /// process accepts only "32-bit" or "All". A pack with no program entries matches any
        /// program. Otherwise one entry must pass VersionMatch and must name the selected program,
        /// or any of the four listed names when none is selected. Programs must not be null.
        /// </summary>
        private Boolean CheckCompability(InstallPack plugin)
        {
            Boolean cpuMatch = false;
            Boolean programMatch = false;

            if (Commons.Is64BitProcess)
            {
                if (plugin.CpuArchitecture == null || plugin.CpuArchitecture.Equals(String.Empty))
                {
                    cpuMatch = true;
                }
                else if (plugin.CpuArchitecture.Equals("64-bit"))
                {
                    cpuMatch = true;
                }
                else if (plugin.CpuArchitecture.Equals("All"))
                {
                    cpuMatch = true;
                }
            }
            else
            {
                if ("32-bit".Equals(plugin.CpuArchitecture))
                {
                    cpuMatch = true;
                }
                if ("All".Equals(plugin.CpuArchitecture))
                {
                    cpuMatch = true;
                }
            }

            if (plugin.Programs.Count > 0)
            {
                foreach (ProgramVersion version in plugin.Programs)
                {
                    Boolean checkIt = false;
                    if (this.SelectedProgram == null || this.SelectedProgram.Equals(String.Empty))
                    {
                        if (version.ProgramName.Equals("mcaca") || version.ProgramName.Equals("mcrev") || version.ProgramName.Equals("AutoCAD") || version.ProgramName.Equals("Revit"))
                        {
                            checkIt = true;
                        }

                    }
                    else if (this.SelectedProgram.Equals(version.ProgramName))
                    {
                        checkIt = true;
                    }

                    if (checkIt)
                    {
                        programMatch |= VersionMatch(version);
                    }
                }
            }
            else
            {
                programMatch = true;
            }
            return programMatch && cpuMatch;
        }
        
        
        /// <summary>
        /// Same program and version rule as CheckCompability, without the CPU check.
        /// </summary>
        private Boolean CheckLocaleCompability(InstallPack localization)
        {
            Boolean programMatch = false;

            if (localization.Programs.Count > 0)
            {
                foreach (ProgramVersion version in localization.Programs)
                {
                    Boolean checkIt = false;
                    if (this.SelectedProgram == null || this.SelectedProgram.Equals(String.Empty))
                    {
                        if (version.ProgramName.Equals("mcaca") || version.ProgramName.Equals("mcrev") || version.ProgramName.Equals("AutoCAD") || version.ProgramName.Equals("Revit"))
                        {
                            checkIt = true;
                        }
                    }
                    else if (this.SelectedProgram.Equals(version.ProgramName))
                    {
                        checkIt = true;
                    }
                    
                    if (checkIt)
                    {
                        programMatch |= VersionMatch(version);
                    }
                }
            }
            else
            {
                programMatch = true;
            }
            return programMatch;
        }

        /// <summary>
        /// Keeps subkey names that are 38 characters wrapped in braces, upper-cased so they compare
        /// with normalized pack Ids. The key must exist, since a missing key gives a null
        /// RegistryKey.
        /// </summary>
        private IList<String> GetGuidSubKeyList(String key)
        {
            IList<String> guidList = new List<String>();
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key);
            
            foreach (string subKeyName in registryKey.GetSubKeyNames())
            {
                String keyName = subKeyName.ToUpper();
                if (keyName.Length == 38 && keyName.StartsWith("{") && keyName.EndsWith("}"))
                {
                    guidList.Add(keyName);
                }
            }
            registryKey.Close();
            return guidList;
        }

        /// <summary>
        /// Returns the first GUID from plugin.Replaces found among the installed ones, or
        /// String.Empty when none is.
        /// </summary>
        private String CheckReplacements(IList<String> installed, InstallPack plugin)
        {
            foreach(String s in plugin.Replaces)
            {
                if(installed.Contains(s))
                {
                    return s;
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Null lists count as empty, and a null Disciplines property is replaced by an empty list.
        /// A pack listing disciplines matches if any of them is selected. A pack listing none
        /// matches only when the selected disciplines equal Utility.AllDisciplines() after sorting,
        /// so selecting {"A","B"} out of {"A","B","C"} rejects it.
        /// </summary>
        private Boolean DisciplineMatch(IList<String> packDisciplines)
        {
            Boolean matched = false;
            
            if (packDisciplines == null)
            {
                packDisciplines = new List<string>();
            }
            if (Disciplines == null)
            {
                Disciplines = new List<string>();
            }

            // no defined disciplines -> all match
            if (packDisciplines.Count == 0)
            {

                // this is a set for all disciplines
                IList<String> allSet = Utility.AllDisciplines();
                if (Disciplines.OrderBy((t) => t).SequenceEqual(allSet.OrderBy((t) => t)))
                {
                    matched = true;
                }
                else
                {
                    matched = false;
                }

            }
            else
            {
                foreach (String discipline in packDisciplines)
                {
                    if (Disciplines.Contains(discipline))
                    {
                        matched = true;
                        break;
                    }
                }
            }
            return matched;
        }

        /// <summary>
        /// Parses the selected version into release and hotfix numbers: "23.1.2" gives 23 and 1,
        /// and "2023" gives 2023 and 0. A missing or unparsable version gives release 0, which
        /// never matches. Non-numeric parts around a dot make int.Parse throw.
        /// </summary>
        private Boolean VersionMatch(ProgramVersion version)
        {
            Boolean matched = false;
            int progReleaseNumber = 0;
            int progHotfixNumber = 0;
            if (this.SelectedProgramVersion != null && !this.SelectedProgramVersion.Equals(String.Empty))
            {
                if (this.SelectedProgramVersion.Contains("."))
                {
                    int i = this.SelectedProgramVersion.IndexOf(".");
                    String selectedProgSecondPart = this.SelectedProgramVersion.Substring(i + 1).Split('.')[0];
                    progReleaseNumber = int.Parse(this.SelectedProgramVersion.Substring(0, i));
                    progHotfixNumber = int.Parse(selectedProgSecondPart);
                }
                else
                {
                    if (!int.TryParse(this.SelectedProgramVersion, out progReleaseNumber))
                    {
                        progReleaseNumber = 0;
                    }
                }
            }

            //There is no AutoCad/Revit/other program installed that is recognized by tool
            if (progReleaseNumber == 0)
            {
                return false;
            }

            //No minimum version is required
            if (version.ProgramMinVersion == null || version.ProgramMinVersion.Equals(String.Empty))
            {
                matched = true;
            }
            else
            {
                //If program versions can contain hotfix numbers use this
                if (version.ProgramMinVersion.Contains("."))
                {
                    int i = version.ProgramMinVersion.IndexOf(".");
                    String pluginSecondPart = version.ProgramMinVersion.Substring(i + 1).Split('.')[0];
                    int pluginReleaseNumber = int.Parse(version.ProgramMinVersion.Substring(0, i));
                    int pluginHotfixNumber = int.Parse(pluginSecondPart);

                    if (pluginReleaseNumber == progReleaseNumber && pluginHotfixNumber <= progHotfixNumber)
                    {
                        matched = true;
                    }
                    else if (pluginReleaseNumber < progReleaseNumber)
                    {
                        matched = true;
                    }
                }
                else
                {
                    int pluginReleaseNumber;
                    if (int.TryParse(version.ProgramMinVersion, out pluginReleaseNumber) && pluginReleaseNumber <= progReleaseNumber)
                    {
                        matched = true;
                    }
                }
            }
            //Check if max version for the plugin is smaller than programs version 
            if (version.ProgramMaxVersion != null)
            {
                if (version.ProgramMaxVersion.Contains("."))
                {
                    int i = version.ProgramMaxVersion.IndexOf(".");
                    String pluginSecondPart = version.ProgramMaxVersion.Substring(i + 1).Split('.')[0];
                    int pluginReleaseNumber = int.Parse(version.ProgramMaxVersion.Substring(0, i));
                    int pluginHotfixNumber = int.Parse(pluginSecondPart);

                    if (pluginReleaseNumber == progReleaseNumber && pluginHotfixNumber < progHotfixNumber)
                    {
                        matched = false;
                    }
                    else if (pluginReleaseNumber < progReleaseNumber)
                    {
                        matched = false;
                    }
                }
                else
                {
                    int pluginReleaseNumber;
                    if (int.TryParse(version.ProgramMaxVersion, out pluginReleaseNumber) && pluginReleaseNumber < progReleaseNumber)
                    {
                        matched = false;
                    }
                }
            }
            return matched;
        }
        #endregion
    }
}
