/*
 * Sets up the customer data of an AutoCAD ventilation plugin for axial fans and exposes four fan
 * commands that run on that data. The constructor fills CustomerData with the schemas, symbol and
 * shared-parameter paths, registry and URL settings, platform settings, connection module and
 * version, and every command reads it afterwards. Each command first asks the shared updater
 * whether to stop, then calls a base-class routine, with a view config that hides seven columns or
 * options for the insert, update and import commands. Any exception a command raises is shown with
 * the application name and version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using BelviLix.Plugins.Application.ViewModels;
using BelviLix.Plugins.Application.Views;
using BelviLix.Plugins.AutoCAD.Ventilation;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.ValneRa;
using BelviLix.Plugins.CalviVel.ConnectionModule;
using BelviLix.Plugins.Updater;

namespace DravaDor.ACADApplication
{
    public class ConfiguratorApplication : VentilationACADApplication
    {
        /// <summary>
        /// The const fields can be used here even though they are declared below, because constants
        /// are compile-time values.
        /// </summary>
        private readonly Updater updater = new Updater(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "mcrev", PluginAppName, CustomerName, false);

        private const string CustomerName = "Obrevel";
        private const string PluginAppName = "CalviVel";

        public ConfiguratorApplication(string webControlPath) : base(PluginAppName)
        {
            this.CustomerData = CustomerData.CreateCustomerData(CustomerName, PluginAppName);
            this.CustomerData.SchemaNames = new List<string>
            {
            "CommonSchema.xsd",
            "FanSchema.xsd"
            };

            // GetDirectoryName returns the folder without a trailing separator, so the paths below
            // start with a backslash; for a folder X the symbol path becomes X\2Dsymbols\.
            var pluginDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            this.CustomerData.SymbolDbPath = (pluginDir + "\\2Dsymbols\\");
            this.CustomerData.SharedParamFilename = pluginDir + "\\SharedParams\\CalviVel_shared_params.txt";
            this.CustomerData.SharedParamGroupName = PluginAppName;
            this.CustomerData.PluginRegistryKey = @"SOFTWARE\CalviVel\BelviLix plugin";
            this.CustomerData.ConfiguratorWebAppUrlRegValue = @"ConfiguratorUrlForAxialFan";
            this.CustomerData.WebApplicationUrl = this.CustomerData.GetConfiguratorUrl(@"https://configurator.example/login");
            this.CustomerData.PlatformSettings = ValneRaUtils.GetValneRaUtilsInstance().ReadPlatformSettings();

            // This must come after PlatformSettings is read, because the module is given its
            // BelviLixVersion; any earlier and PlatformSettings would still be null.
            this.VentilationConnModule = new ObrevelConnectionModule(this.CustomerData, webControlPath, this.CustomerData.PlatformSettings.BelviLixVersion);

            this.CustomerData.PluginAppVersion = GetAssemblyPluginVersion();

            this.CustomerData.ModuleName = "CalviVel for axial fans";
        }

        public void CommandInsertFan(bool bendIsAllowed = true)
        {
            try
            {
                // When CheckForUpdates returns true the command does nothing further and returns
                // normally.
                if (CheckForUpdates(updater))
                {
                    return;
                }

                // The same seven hidden options are repeated in the insert, update and import
                // commands, so a change to the visible columns has to be made in each of them.
                var ventilationConfig = new InsertProductsViewConfig()
                {
                    ShowOperationColumn = false,
                    ShowUserCodeColumn = false,
                    ShowProductsToDelete = false,
                    ShowSymbolSelection = false,
                    ShowUpdateProductColumns = false,
                    ShowSystemSelectionColumn = false,
                    ShowAirflowColumn = false
                };
                // bendIsAllowed is passed through unchanged, so callers that omit it allow bends.
                CommandInsertDuctFan("AutoCAD", this.CustomerData.PluginAppVersion, ventilationConfig, bendIsAllowed);
            }
            catch (Exception e)
            {
                // Errors from the update check, the dialog and the base routine all land here and
                // are shown to the user instead of being thrown on to the caller.
                ShowException(e, this.CustomerData.GetApplicationNameVersion());
            }
        }

        public void CommandUpdateFan()
        {
            try
            {
                if (CheckForUpdates(updater))
                {
                    return;
                }

                var ventilationConfig = new InsertProductsViewConfig()
                {
                    ShowOperationColumn = false,
                    ShowUserCodeColumn = false,
                    ShowProductsToDelete = false,
                    ShowSymbolSelection = false,
                    ShowUpdateProductColumns = false,
                    ShowSystemSelectionColumn = false,
                    ShowAirflowColumn = false
                };
                CommandUpdateDuctFan("AutoCAD", this.CustomerData.PluginAppVersion, ventilationConfig);
            }
            catch (Exception e)
            {
                ShowException(e, this.CustomerData.GetApplicationNameVersion());
            }
        }

        public void CommandImportFan()
        {
            try
            {
                if (CheckForUpdates(updater))
                {
                    return;
                }

                var ventilationConfig = new InsertProductsViewConfig()
                {
                    ShowOperationColumn = false,
                    ShowUserCodeColumn = false,
                    ShowProductsToDelete = false,
                    ShowSymbolSelection = false,
                    ShowUpdateProductColumns = false,
                    ShowSystemSelectionColumn = false,
                    ShowAirflowColumn = false
                };
                // Unlike insert and update, the import routine receives only the view config and
                // no host name or plugin version.
                CommandImportDuctAccessory(ventilationConfig);
            }
            catch (Exception e) { ShowException(e,this.CustomerData.GetApplicationNameVersion()); }
        }

        public void CommandViewFan()
        {
            try
            {
                if (CheckForUpdates(updater))
                {
                    return;
                }

                AirDeviceVariant airDeviceVariant = CommandViewDuctFan();
                // A null variant means there is nothing to display, so the command ends without
                // opening the fan view.
                if (airDeviceVariant == null) { return; }
                // The fan view is given the whole CustomerData along with the selected variant.
                var dialog = new AxialFanView(airDeviceVariant, this.CustomerData);
                dialog.Show();
            }
            catch (Exception e) { ShowException(e, this.CustomerData.GetApplicationNameVersion()); }
        }
    }
}
