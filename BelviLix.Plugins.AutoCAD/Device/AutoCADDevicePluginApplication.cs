/*
 * AutoCAD entry point for the device plugin. Initialize runs the base setup and, when a CUIX name
 * is configured, checks that its file exists. Any failure is reported through ShowException rather
 * than thrown, and Terminate clears the temp files. CommandInsertDevice starts a new session and
 * builds a project holding one device bound to the customer data. When the MagiCOM check passes,
 * it lets the user pick a duct or bend to take data from and sets validateSystems through the ref
 * parameter.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.Runtime;
using BelviLix.Plugins.Application.Device;
using BelviLix.Plugins.AutoCAD.AHU.DuctConnect.Windows;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.Device;
using BelviLix.Plugins.MagiCOM;

namespace BelviLix.Plugins.AutoCAD.Device
{
   public class AutoCADDevicePluginApplication : DevicePluginApplication, IExtensionApplication
   {
      public AutoCADDevicePluginApplication(string pluginName)
         : base(pluginName)
      {
      }

      public override void Initialize()
      {
         try
         {
            base.Initialize();

            // Check .CUIX file:
            if ( !string.IsNullOrEmpty(CustomerData.Application_CUIX_Filename) )
            {
               string sFilename = CustomerData.GetCUIXFilePath();
               if ( !File.Exists(sFilename) )
               {
                  // The throw lands in the catch below, so a missing file is shown to the user and
                  // Initialize still returns normally.
                  throw new ApplicationException("Could not find the missing file: " + sFilename);
               }
            }
         }
         catch ( System.Exception exception )
         {
            ShowException(exception, PluginName);
         }
      }

      public virtual void Terminate()
      {
         CustomerData.ApplicationTempFilesClear();
      }

      public override DeviceProject CommandInsertDevice(ref bool validateSystems, CustomerData customerData)
      {
         // New session:
         customerData.SessionGuid = Guid.NewGuid();
         // Cleared first, so it stays false if the MagiCOM check fails or the pick throws.
         validateSystems = false;
         DeviceProject deviceProject = new DeviceProject();

         PluginDevice device = new PluginDevice();
         device.CustomerData = customerData;

         deviceProject.Devices.Add(device);

         if ( MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400, true) )
         {
            try
            {
               // Works on the single device just added; per the prompt, Esc continues without
               // taking data.
               BelviLixMgr.GetDataFromDuctOrBend(
                   "Select duct or bend where device will be connected or continue without data by pressing Esc button",
                   deviceProject.Devices[0],
                   customerData,
                   false
               );
            }
            catch ( ApplicationException e )
            {
               throw e;
            }

            // Reached only when the pick returned without throwing.
            validateSystems = true;
         }

         return deviceProject;
      }
   }
}
