using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;
using BelviLix.Plugins.MagiCOM;

namespace BelviLix.Plugins.AutoCAD.AHU
{
    /// <summary>
    /// An external duct component of a unit; BelviLixAhu.ReadChildComponents finds its MagiCOM
    /// object by the part type below.
    /// </summary>
    [DataContract]
    [KnownType("GetKnownTypes")]
    public class BelviLixAhuComponent : BaseBelviLixAhu
    {
        [DataMember(Name = "ParentHandle")]
        private string parentHandle = string.Empty;

        public BelviLixAhuComponent()
        {
            InitializeProperties();
        }

        [DataMember]
        public double InstallationHeight_mm { get; set; }

        /// <summary>
        /// The unit's handle, written to the component's MagiCOM object too once it has one; that
        /// throws without BelviLix.
        /// </summary>
        [XmlIgnore]
        public string ParentHandle
        {
            get
            {
                return parentHandle;
            }
            set
            {
                parentHandle = value;
                if (!string.IsNullOrEmpty(Handle))
                {
                    MagiComUtils.GetMagiComUtilsInstance().SetPartAttribute(Handle, ParentAhuAttributeName, value);
                }
            }
        }

        public new static List<Type> GetKnownTypes()
        {
            return BelviLixAhu.GetKnownTypes();
        }

        internal static BelviLixAhuComponent CreateAhu(string objData)
        {
            return JSonSerializeUtils.DeserializeObject<BelviLixAhuComponent>(objData);
        }

        /// <summary>
        /// The component is placed at its installation height, then linked to its unit.
        /// </summary>
        public override bool Install()
        {
            Position = new Point3D(Position.X, Position.Y, InstallationHeight_mm);
            bool installed = InstallToDrw(true);
            if (installed && MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400, true))
            {
                ParentHandle = parentHandle;
            }
            return installed;
        }

        [OnDeserializing]
        private void OnDeserializingMethod(StreamingContext context)
        {
            InitializeProperties();
        }

        private void InitializeProperties()
        {
            parentHandle = string.Empty;
            IsComponent = true;
            MagiPartType = "BelviLix Component";
        }
    }
}
