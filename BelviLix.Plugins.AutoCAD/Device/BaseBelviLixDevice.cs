/*
 * AutoCAD device base holding a drawing handle, placement (position, direction, normal), block
 * name, part type and a related AHU handle. Only Handle and RelatedAhusHandle are data members.
 * The constructor and deserialization both apply the same defaults, and GetKnownTypes adds this
 * type to the base list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;
using BelviLix.Plugins.Models.Device;

namespace BelviLix.Plugins.AutoCAD.Device
{
   [DataContract]
   [KnownType("GetKnownTypes")]
   public class BaseBelviLixDevice : PluginDevice
   {
      [DataMember]
      public string Handle { get; set; }
      public Point3D Position { get; set; }
      public Vector3D Direction { get; set; }
      public Vector3D Normal { get; set; }

      [XmlIgnore]
      public string CustomPartGeometry_ACAD_BlockName { get; set; }

      public string MagiPartType { get; set; }

      [DataMember]
      public string RelatedAhusHandle { get; set; }

      public BaseBelviLixDevice()
      {
         InitializeProperties();
      }

      /// <summary>
      /// Hides the base method; each subclass appends its own type to its parent's list, so the
      /// KnownType attribute sees the whole chain.
      /// </summary>
      public new static List<Type> GetKnownTypes()
      {
         List<Type> types = PluginDevice.GetKnownTypes();
         types.Add(typeof(BaseBelviLixDevice));
         return types;
      }

      public bool SetHeightPosition(double newHeightPostion)
      {
         // Keeps X and Y and replaces only Z; it always returns true.
         Position = new Point3D(Position.X, Position.Y, newHeightPostion);
         return true;
      }

      /// <summary>
      /// The serializer skips constructors, so non-member properties get their defaults here.
      /// </summary>
      [OnDeserializing]
      private void OnDeserializingMethod(StreamingContext context)
      {
         InitializeProperties();
      }

      private void InitializeProperties()
      {
         Handle = string.Empty;
         Position = new Point3D(0, 0, 0);
         Direction = new Vector3D(1, 0, 0);
         Normal = new Vector3D(0, 0, 1);
         SystemID = string.Empty;
         CustomPartGeometry_ACAD_BlockName = string.Empty;
         MagiPartType = string.Empty;
      }
   }
}
