/*
 * Names a program together with its lowest and highest versions, as strings.
 */
namespace BelviLix.PluginManager.PluginManagerLib
{
    public class ProgramVersion
    {
        public string ProgramName { get; set; }
        public string ProgramMinVersion { get; set; }
        public string ProgramMaxVersion { get; set; }
    }
}
