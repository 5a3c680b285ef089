using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using BelviLix.Plugins.Models;
using PluginUpdater = BelviLix.Plugins.Updater.Updater;

namespace BelviLix.Plugins.Application
{
    // What the AHU, ventilation, piping and device applications share.
    public abstract class PluginApplication
    {
        // The plug-ins' resources name their reader assembly (System.Resources.Extensions) in an older version than the one
        // shipped beside them, and the host gives no binding redirect: before any plug-in reads a resource, an assembly that
        // can't be bound is loaded from the folder of a plug-in built on this framework.
        static PluginApplication()
        {
            AppDomain.CurrentDomain.AssemblyResolve += LoadFromPluginFolder;
        }

        private static Assembly LoadFromPluginFolder(object sender, ResolveEventArgs args)
        {
            string framework = typeof(PluginApplication).Assembly.GetName().Name;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || !assembly.GetReferencedAssemblies().Any(reference => reference.Name == framework))
                {
                    continue;
                }
                string path = Path.Combine(Path.GetDirectoryName(assembly.Location), new AssemblyName(args.Name).Name + ".dll");
                if (File.Exists(path))
                {
                    return Assembly.LoadFrom(path);
                }
            }
            return null;
        }

        protected PluginApplication(string pluginName)
        {
            PluginName = pluginName;
        }

        public string PluginName { get; }
        public CustomerData CustomerData { get; set; }

        // Starts with an empty temp folder.
        public virtual void Initialize()
        {
            CustomerData?.ApplicationTempFilesClear();
        }

        public void ShowException(Exception ex, string caption)
        {
            MessageBox.Show(ex.Message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public Version GetAssemblyPluginVersion()
        {
            return GetType().Assembly.GetName().Version;
        }

        // True when the user chose to install an available update and its installer was started, so the command stops.
        // A list that can't be read, or a declined or failed download, lets the command go on.
        public bool CheckForUpdates(PluginUpdater updater)
        {
            try
            {
                if (!updater.IsUpdateAvailable())
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return InstallUpdate(updater);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool InstallUpdate(PluginUpdater updater)
        {
            string question = $"Version {updater.AvailableUpdate.Version} of {updater.AvailableUpdate.PluginName} is available. Do you want to download and install it now?";
            if (MessageBox.Show(question, PluginName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }
            if (!updater.Download(Utils.GetApplicationTempPath(PluginName)))
            {
                MessageBox.Show("The update could not be downloaded. " + updater.LastError, PluginName, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            Process.Start(updater.DownloadedFilePath);
            return true;
        }
    }
}
