/*
 * Creates sewer connection stubs in MagiCOM under one parent object. It reads the sewer ports from
 * a model stream and its parameters and raises each port by a Z offset. Each point and vector is
 * then mapped through the UCS, and every port is registered as its own stub in the given system.
 * The created IDs are returned in port order, or null when any input is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelviLix.Plugins.AutoCAD.Utils;
using BelviLix.Plugins.MagiCOM;
using BelviLix.Plugins.QPD;
using Point = System.Windows.Media.Media3D.Point3D;
using Vector = System.Windows.Media.Media3D.Vector3D;

namespace BelviLix.Plugins.AutoCAD.Drainage
{
   public class DrainageService
   {
      /// <summary>
      /// Every stub is tagged with drainage, both on the stub itself and as the int system type
      /// passed to MagiCOM.
      /// </summary>
      private const MagiDefines.EWA_SystemType SystemType = MagiDefines.EWA_SystemType.SE_SYSTYPE_DRAINAGE;

      private readonly MagiComUtils magiCom;

      public DrainageService()
      {
         magiCom = MagiComUtils.GetMagiComUtilsInstance();
      }

      public List<string> CreateDrainageConnectors(
          string parentHandle, string systemId, MemoryStream modelStream, string modelParams, double offset)
      {
         // Null marks missing input, unlike an empty list, which means the model had no sewer
         // ports.
         if ( string.IsNullOrEmpty(parentHandle)
             || string.IsNullOrEmpty(systemId)
             || modelStream == null || string.IsNullOrEmpty(modelParams) )
         {
            return null;
         }

         List<string> createdConnections = new List<string>();
         List<BelviLixConnectionStub> connectionStubs = new QmodelService(ref modelStream, modelParams).GetConnectionPortsSewer()
             .Select(port => new BelviLixConnectionStub
             {
                Id = port.ID,
                Position = (port.Position + new Vector(0, 0, offset)).TransformByUCSNoInverse(),
                Direction = port.Direction.TransformByUCS(),
                Normal = port.Normal.TransformByUCS(),
                SysType = SystemType,
                ShapeID = 0,
                Diameter = port.Diameter
             })
             .ToList();

         foreach ( BelviLixConnectionStub port in connectionStubs )
         {
            // One call per port, each with a one-element list. Convert.ToInt32 throws
            // FormatException for a non-numeric systemId, and nothing here catches it.
            string createdConnectionId = magiCom.CreateConnectionStub(
                "SewerDevice",
                parentHandle,
                Convert.ToInt32(systemId),
                (int)SystemType,
                string.Empty,
                0,
                0,
                0,
                0,
                0,
                null,
                null,
                new List<IBelviLixConnectionStub> { port }
            );

            createdConnections.Add(createdConnectionId);
         }

         return createdConnections;
      }
   }
}
