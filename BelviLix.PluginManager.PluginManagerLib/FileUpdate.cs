/*
 * Carries one file update from a remote XML list; FileUpdateReader fills instances through
 * XmlSerializer, then trims and decodes URL, DocumentURL and LogoURL.
 */
using System;
using System.Collections.Generic;

namespace BelviLix.PluginManager.PluginManagerLib
{
    public class FileUpdate
    {
        public string Name { get; set; }
        public DateTime Date { get; set; }
        public long Size { get; set; }
        public string URL { get; set; }
        public string DocumentURL { get; set; }
        public string Description { get; set; }
        public string LogoURL { get; set; }
        public List<String> Disciplines { get; set; }
        public List<String> Changes { get; set; }
        public List<String> Replaces { get; set; }
        public List<ProgramVersion> Programs { get; set; }
    }
}
