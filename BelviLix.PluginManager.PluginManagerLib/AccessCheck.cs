/*
 * Demands .NET code-access file permissions on a path, so a caller with too few rights gets a
 * security exception before any file work; Downloader runs the write check first.
 */
using System.Security.Permissions;
using Microsoft.Win32;

namespace BelviLix.PluginManager.PluginManagerLib
{
    public class AccessCheck
    {
        public static void CheckAllAccess(string path)
        {
            FileIOPermission p = new FileIOPermission(FileIOPermissionAccess.AllAccess, path);
            p.Demand();
        }
        public static void CheckWriteAccess(string path)
        {
            FileIOPermission p = new FileIOPermission(FileIOPermissionAccess.Write, path);
            p.Demand();
        }
    }
}
