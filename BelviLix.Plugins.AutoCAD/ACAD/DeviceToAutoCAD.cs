/*
 * Installs a device from a DXF file: it stores the file name in inherited state, builds a block
 * from it, and places that block with the XML data, returning false when the block name comes back
 * empty.
 */
using System.Windows.Media.Media3D;
using Autodesk.AutoCAD.ApplicationServices.Core;
using BelviLix.Plugins.Models.Device;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BelviLix.Plugins.AutoCAD.ACAD
{
   public class DeviceToAutoCAD : AHU.BaseBelviLixAhu
   {
      public bool InstallDxfDevice(string applicationName, string dxfFileName, string xmlData)
      {
         DxfFileName = dxfFileName;
         string blockName = CreateACADBlockFromDXF(applicationName);
         if ( blockName != string.Empty )
         {
            return InstallToPureAutoCAD(blockName, xmlData);
         }

         return false;
      }
   }
}
