/*
 * Holds one installable plugin or localization package as deserialized from a remote list.
 * InstallPackReader normalizes its Id and Replaces, and InstallPackCompare reads its architecture,
 * programs and disciplines to sort it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace BelviLix.PluginManager.PluginManagerLib
{
    [DebuggerDisplay("{PluginName} {Date}")]
    public class InstallPack
    {
        public String Id { get; set; }
        public String PluginName { get; set; }
        public String Version { get; set; }
        public DateTime Date { get; set; }
        public String FileName { get; set; }
        /// <summary>
        /// A value of 0 makes Downloader accept any non-empty file.
        /// </summary>
        public long FileSize { get; set; }
        public String URL { get; set; }
        public String DocumentURL { get; set; }
        public String Description { get; set; }
        public String LogoURL { get; set; }
        public String CpuArchitecture { get; set; }
        public List<String> Disciplines { get; set; }
        public List<String> Changes { get; set; }
        public List<String> Replaces { get; set; }
        public List<ProgramVersion> Programs { get; set; }
        /// <summary>
        /// Set by InstallPackCompare to the installed GUID from Replaces that this pack supersedes.
        /// </summary>
        public String PreviousInstallGuid { get; set; }
    }
}
