/*
 * Holds one plug-in's customer settings (names, registry keys, URLs, credentials, CAD file names
 * and system colours) and helpers that turn them into paths and version text. A CreateCustomerData
 * overload builds the object and also stores it in the static CustomerSpecificData, so that
 * property returns whatever the most recent call created. The helpers read only the instance's own
 * fields. Temp paths go through Utils.GetApplicationTempPath, so ApplicationName must be set
 * before those helpers are called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.Extensions;
using BelviLix.Util;
using CommonUtils;
using Color = System.Windows.Media.Color;

namespace BelviLix.Plugins.Models
{
    /// <summary>
    /// Each value has several names: New, Receive and OpenInCAD_Insert are all 0, and Open, Send
    /// and OpenInCAD_Update are all 1. At run time they cannot be told apart, and only the two
    /// values exist.
    /// </summary>
    public enum ConnectionMode
    {
        New = 0, Receive = 0, OpenInCAD_Insert = 0,
        Open = 1, Send = 1, OpenInCAD_Update = 1
    }

    public class CommandData
    {
        public string Name { get; set; }
        public string PanelName { get; set; }
    }

    public class ProjectLinkInfo
    {
        public string ProjectId { get; set; }
    }

    public class CustomerData
    {
        // The customer data of the plug-in that last created one.
        public static CustomerData CustomerSpecificData { get; private set; }

        public string Customer { get; set; }
        public string ApplicationName { get; set; }
        public string ModuleName { get; set; }
        public string ManufacturerName { get; set; }
        public string ManufacturerId { get; set; }
        public string XRecordApplicationName { get; set; }
        public string XRecordVariableName { get; set; }
        public string RegistryFolder { get; set; }
        public string PluginRegistryKey { get; set; }
        public string ConfiguratorWebAppUrlRegValue { get; set; }
        public string ConfiguratorApiUrlRegValue { get; set; }
        public string WebApplicationUrl { get; set; }
        public string XMLDownloadUrl { get; set; }
        public string LogOutAddress { get; set; }
        public string RegisterUrl { get; set; }
        public string ForgotPasswordUrl { get; set; }
        public string WindowTitle { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public Guid SessionGuid { get; set; }
        public bool ServerInvokes { get; set; }
        public Version PluginAppVersion { get; set; }
        public PlatformSettings PlatformSettings { get; set; }
        /// <summary>
        /// ProjectLinkInfo and Commands are created with the object, so they can be used at once
        /// unless a caller assigns null; SchemaNames, by contrast, starts as null.
        /// </summary>
        public ProjectLinkInfo ProjectLinkInfo { get; set; } = new ProjectLinkInfo();
        public List<CommandData> Commands { get; set; } = new List<CommandData>();
        public List<string> SchemaNames { get; set; }
        public string SymbolDbPath { get; set; }
        public string SharedParamFilename { get; set; }
        public string SharedParamGroupName { get; set; }
        public string Application_CUIX_Filename { get; set; }
        public bool SupportMcDatabaseProducts { get; set; }
        public bool UseNewInsertProductsView { get; set; }
        public Bitmap Logo { get; set; }
        public string ArrowRightSupply { get; set; }
        public string ArrowRightOutdoor { get; set; }
        public string ArrowRightExhaust { get; set; }
        public string ArrowRightExtract { get; set; }

        // The colours are kept boxed, so the class also loads where the WPF assemblies are missing.
        private readonly object[] systemColors = new object[4];
        public Color SupplySystemColor { get => GetSystemColor(0); set => systemColors[0] = value; }
        public Color OutdoorSystemColor { get => GetSystemColor(1); set => systemColors[1] = value; }
        public Color ExhaustSystemColor { get => GetSystemColor(2); set => systemColors[2] = value; }
        public Color ExtractSystemColor { get => GetSystemColor(3); set => systemColors[3] = value; }

        private Color GetSystemColor(int index)
        {
            // An index that was never set still holds null, so the pattern fails and the default
            // Color, with all channels zero, is returned.
            return systemColors[index] is Color color ? color : default(Color);
        }

        public static CustomerData CreateCustomerData(string customer, string pluginName)
        {
            // In this short form the XRecord application name is the plug-in name and the variable
            // name appends "Data", e.g. plug-in "P" gives XRecordVariableName "PData". The empty
            // manufacturer name makes the customer the manufacturer.
            return CreateCustomerData(customer, pluginName, pluginName, pluginName + "Data", string.Empty);
        }

        // An empty manufacturer name means the customer is the manufacturer.
        public static CustomerData CreateCustomerData(string customer, string pluginName, string xrecordApplicationName, string xrecordVariableName, string manufacturerName)
        {
            // Every call replaces the static CustomerSpecificData and gives the new object a fresh
            // SessionGuid; all other properties stay null or default until the caller fills them.
            CustomerSpecificData = new CustomerData
            {
                Customer = customer,
                ApplicationName = pluginName,
                WindowTitle = pluginName,
                XRecordApplicationName = xrecordApplicationName,
                XRecordVariableName = xrecordVariableName,
                ManufacturerName = string.IsNullOrEmpty(manufacturerName) ? customer : manufacturerName,
                SessionGuid = Guid.NewGuid()
            };
            return CustomerSpecificData;
        }

        // The registry value named by ConfiguratorWebAppUrlRegValue under PluginRegistryKey, or the fallback when it is not set.
        public string GetConfiguratorUrl(string fallbackUrl)
        {
            string url = RegistryUtils.ReadString(PluginRegistryKey, ConfiguratorWebAppUrlRegValue);
            return string.IsNullOrEmpty(url) ? fallbackUrl : url;
        }

        public string GetApplicationNameVersion()
        {
            // Without a version the plain application name is returned; otherwise " - " and the
            // text from ToStringType follow it.
            return PluginAppVersion == null ? ApplicationName : ApplicationName + " - " + PluginAppVersion.ToStringType(".", 1);
        }

        public string GetApplicationTempFilePath(string fileName)
        {
            // GetApplicationTempPath creates the folder if needed and ends with a directory
            // separator, so the file name is appended directly: application "P" and file "a.xml"
            // give P\a.xml under the temp folder on Windows.
            return Utils.GetApplicationTempPath(ApplicationName) + fileName;
        }

        public void ApplicationTempFilesClear()
        {
            // GetApplicationTempPath creates the folder before its contents are removed, so the
            // folder exists even on the first call.
            FileUtils.DeleteFolderContents(Utils.GetApplicationTempPath(ApplicationName));
        }

        // The menu file beside the plug-in; without a set name it is acadplatform{culture}.cuix, e.g. acadplatformen-us.cuix.
        public string GetCUIXFilePath()
        {
            string name = string.IsNullOrEmpty(Application_CUIX_Filename) ? "acadplatform" + CultureInfo.CurrentUICulture.Name.ToLowerInvariant() + ".cuix" : Application_CUIX_Filename;
            // The folder is that of the assembly holding CustomerData, not that of the plug-in
            // calling it.
            return Path.Combine(Path.GetDirectoryName(typeof(CustomerData).Assembly.Location), name);
        }

        public bool IsDBProductSupportedByPlugin(string manufacturer, string partClass)
        {
            // All three must hold: the flag is on, a part class is given, and the manufacturer
            // equals ManufacturerName ignoring case, so "ABC" matches "abc".
            return SupportMcDatabaseProducts && !string.IsNullOrEmpty(partClass) && string.Equals(manufacturer, ManufacturerName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
