/*
 * AHU connection that adds an AutoCAD handle plus world-space position, direction and normal,
 * which UpdateWCS computes from the base's main-part coordinates. Every constructor and
 * deserialization reset these to an empty handle, the origin, the X axis and the Z axis. Only
 * Handle is a data member, so after loading the geometry keeps these defaults until UpdateWCS
 * runs.
 */
using System.Runtime.Serialization;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;
using BelviLix.Plugins.AutoCAD.Utils;
using BelviLix.Plugins.Models.AHU;

namespace BelviLix.Plugins.AutoCAD.AHU
{
   [DataContract]
   public class AutoCADAhuConnection : AhuConnection
   {
      [DataMember]
      [XmlIgnore]
      public string Handle { get; set; }

      [XmlIgnore]
      public Point3D Position { get; set; }

      [XmlIgnore]
      public Vector3D Direction { get; set; }

      [XmlIgnore]
      public Vector3D Normal { get; set; }

      public void UpdateWCS(Matrix3D m, bool transformUCS = true)
      {
         Position = m.Transform(PositionInMainPartCS);
         Direction = m.Transform(DirectionInMainPartCS);
         Normal = m.Transform(NormalInMainPartCS);
         // When transformUCS is true, the three values just computed are overwritten. The
         // main-part values are first mapped through the current UCS and then through m, with the
         // point using the no-inverse variant.
         if ( transformUCS )
         {
            Position = m.Transform(PositionInMainPartCS.TransformByUCSNoInverse());
            Direction = m.Transform(DirectionInMainPartCS.TransformByUCS());
            Normal = m.Transform(NormalInMainPartCS.TransformByUCS());
         }
      }

      public AutoCADAhuConnection() : 
         base()
      {
         InitializeProperties();
      }

      public AutoCADAhuConnection(string id) :
          base(id)
      {
         InitializeProperties();
      }

      public AutoCADAhuConnection(
          string id,
          string system_type,
          double dim1,
          double dim2,
          Point3D pos_mp,
          Vector3D dir_mp,
          Vector3D nor_mp,
          string connection_type)
          : base(id, system_type, string.Empty, dim1, dim2, pos_mp, dir_mp, nor_mp, connection_type)
      {
         InitializeProperties();
      }

      /// <summary>
      /// DataContract deserialization does not run constructors, so this hook is what gives the
      /// non-member geometry its defaults.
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
      }
   }
}
