/*
 * Checks three parts of the plugin application: the update check when the location list URL in the
 * registry leads nowhere, reading the plugin's embedded logo once the application class has
 * started, and the hive-prefixed registry string reader. The registry tests write under
 * LocalMachine and remove their keys in finally blocks. The class joins the "Registry" collection
 * so it never runs alongside other classes that touch the same keys.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BelviLix.PluginManager.PluginManagerLib;
using BelviLix.Plugins.Application;
using BelviLix.Plugins.Application.Device;
using Microsoft.Win32;
using Xunit;
using Registry = BelviLix.Plugins.Application.Models.Registry;

namespace BelviLix.Tests
{
    [Collection("Registry")]
    public class ApplicationTests
    {
        [Fact]
        public void CheckForUpdatesLetsTheCommandGoOnWhenTheLocationListCannotBeRead()
        {
            // A fresh GUID file name in the temp folder, so the URL names a file that does not
            // exist and the location list cannot be read.
            string missing = new Uri(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml")).AbsoluteUri;
            PluginManagerTests.SetRegistryValue(Commons.CheckForUpdatesRegKey, Commons.LocationListURLRegValue, missing);
            try
            {
                var updater = new BelviLix.Plugins.Updater.Updater(Path.GetTempPath(), "mcaca", "Test plugin", "Obrevel", true);
                // The test passes only if CheckForUpdates returns false and throws nothing, so the
                // read failure has to be caught inside it.
                Assert.False(new DevicePluginApplication("Test plugin").CheckForUpdates(updater));
            }
            finally
            {
                // Removes the subtree that SetRegistryValue created; the false argument makes a
                // missing key no error.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Welvidor Oy", false);
            }
        }

        // As AutoCAD loads it: from its own folder, where its resource reader assembly lies in a newer version.
        [Fact]
        public void PluginImageIsReadAtStartWithTheReaderShippedBesideThePlugin()
        {
            // Finds the plugin's build output by putting the plugin project's folder name in place
            // of the test project's path segment in the test run folder, so both must be built
            // into parallel folders.
            string folder = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "BelviLix.Tests"), "BelviLix.Plugins.AutoCAD.Obrevel");
            Assembly plugin = Assembly.LoadFrom(Path.Combine(folder, "BelviLix.Plugins.AutoCAD.Obrevel.dll"));
            // Runs PluginApplication's static constructor before the resource is touched, as
            // happens when the plugin starts; the bitmap read below relies on what that
            // constructor sets up.
            RuntimeHelpers.RunClassConstructor(typeof(PluginApplication).TypeHandle);
            // The generated Resources class keeps its properties static and non-public, so
            // reflection needs both binding flags, and GetValue takes null because the property is
            // static.
            PropertyInfo logo = plugin.GetType("BelviLix.Plugins.AutoCAD.Obrevel.Properties.Resources").GetProperty("Obrevel", BindingFlags.Static | BindingFlags.NonPublic);
            Assert.IsType<Bitmap>(logo.GetValue(null));
        }

        [Fact]
        public void RegistryReadStringReadsUnderTheNamedHiveAndKeepsTheValueWhenNoneIsSet()
        {
            const string key = @"SOFTWARE\Wow6432Node\ObreVel\GalroTra\Any Version";
            PluginManagerTests.SetRegistryValue(key, "LastInstalledVersionFolder", "/opt/galrotra/");
            try
            {
                string folder = string.Empty;
                // The path carries the hive name in front of the key; true means the value was
                // found and copied into folder.
                Assert.True(Registry.ReadString(@"HKEY_LOCAL_MACHINE\" + key, "LastInstalledVersionFolder", ref folder));
                Assert.Equal("/opt/galrotra/", folder);
                // The same key does not exist under CurrentUser, so the read fails.
                Assert.False(Registry.ReadString(@"HKEY_CURRENT_USER\" + key, "LastInstalledVersionFolder", ref folder));
                Assert.False(Registry.ReadString(@"HKEY_LOCAL_MACHINE\" + key, "Missing", ref folder));
                // A failed read leaves the ref argument as it was.
                Assert.Equal("/opt/galrotra/", folder);
            }
            finally
            {
                // Deleting the whole Wow6432Node subtree under LocalMachine also removes the key
                // written above.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Wow6432Node", false);
            }
        }
    }
}
