/*
 * Wraps an array of file updates under a products property.
 */
namespace BelviLix.PluginManager.PluginManagerLib
{
    public class ProductArray
    {
        public FileUpdate[] products { get; set; }
    }
}
