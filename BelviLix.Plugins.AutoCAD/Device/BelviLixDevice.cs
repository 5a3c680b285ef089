/*
 * Concrete device installed through MagiCOM. Install first adds the device to the project, using
 * the temp-file path of its database file plus its class, user code, family key and ID. It then
 * runs a command on the active editor with the family key and user code and prints a finish
 * message. The platform is reported as AutoCAD with the running major.minor version, and
 * MagiPartType is derived from the customer name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Autodesk.AutoCAD.ApplicationServices.Core;
using BelviLix.Plugins.MagiCOM;
using BelviLix.Plugins.Models.Device;
using BelviLix.Util;

namespace BelviLix.Plugins.AutoCAD.Device
{
   [DataContract]
   [KnownType("GetKnownTypes")]
   public class BelviLixDevice : BaseBelviLixDevice
   {
      public override bool Install()
      {
         MagiComUtils magicom = MagiComUtils.GetMagiComUtilsInstance();
         magicom.AddDeviceToBelviLixProject(
            CustomerData.GetApplicationTempFilePath(DatabaseFileName),
            ClassName,
            UserCode,
            FamilyKey,
            ID
         );

         Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
         // Runs only after AddDeviceToBelviLixProject has returned; true is returned whenever
         // neither call throws.
         ed.Command(new object[] { "_MAGISILX", FamilyKey, UserCode });
         ed.WriteMessage("\n" + Name + " device installation has finished.");
         return true;
      }

      public override string GetPlatform()
      {
         return "AutoCAD";
      }

      public override string GetPlatformVersion()
      {
         // Only major and minor are used; build and revision are dropped.
         return string.Format("{0}.{1}", Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.Major, Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.Minor);
      }

      /// <summary>
      /// The base constructor runs first, so this replaces the empty MagiPartType it set.
      /// </summary>
      public BelviLixDevice()
      {
         InitializeProperties();
      }

      public new static List<Type> GetKnownTypes()
      {
         List<Type> types = BaseBelviLixDevice.GetKnownTypes();
         types.Add(typeof(BelviLixDevice));
         return types;
      }

      public void InitializeProperties()
      {
         // With customer "Acme" the value becomes "Acme device"; a null CustomerData gives the
         // fixed label.
         if ( CustomerData != null )
         {
            MagiPartType = string.Format("{0} device", CustomerData.Customer);
         }
         else
         {
            MagiPartType = "BelviLix Device";
         }
      }

      /// <summary>
      /// Serialization callbacks run base-first, so this value replaces the empty one set by
      /// BaseBelviLixDevice's hook.
      /// </summary>
      [OnDeserializing]
      private void OnDeserializingMethod(StreamingContext context)
      {
         InitializeProperties();
      }
   }
}
