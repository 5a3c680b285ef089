/*
 * Root object that XmlSerializer fills from a plugin list; InstallPackReader walks its products.
 */
namespace BelviLix.PluginManager.PluginManagerLib
{
    public class InstallPackArray
    {
        public InstallPack[] products { get; set; }
    }
}
