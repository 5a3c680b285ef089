/*
 * Callback that receives the running count of bytes downloaded so far.
 */
namespace BelviLix.PluginManager.PluginManagerLib
{
    public interface IDownloadProgressListener
    {
        void CurrentProgressStatus(long bytesSoFar);
    }
}
