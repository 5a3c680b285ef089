/*
 * Models air handling units read from a project XML, each with properties, documents, duct and
 * pipe connections, maintenance zones and child components. AhuProject deserializes each ahu
 * element with XmlSerializer, then gives every unit the pressure drop limits and customer data
 * that validation needs. PluginAhu copies systems and data from another unit and reports ductwork
 * whose pressure drop or airflow lies outside the unit's limits. Its drawing operations throw in
 * this base type and work only where a derived type overrides them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Windows.Media.Media3D;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace BelviLix.Plugins.Models.AHU
{
    public enum UpdateActions
    {
        Default,
        Replace,
        Remove,
        UPDATE_DATA,
        UPDATE_MANUAL
    }

    /// <summary>
    /// Aliases share a value, so Insert and InsertCommand compare equal to Install.
    /// </summary>
    public enum InstallViewMode
    {
        Install = 0, Insert = 0, Insertion = 0, InsertCommand = 0,
        Update = 1,
        View = 2, ViewOnly = 2
    }

    [DataContract]
    public class ModelProperty
    {
        [DataMember]
        public string ID { get; set; }
        [DataMember]
        public string Value { get; set; }
        [DataMember]
        public string Unit { get; set; }
        [DataMember]
        public string Description { get; set; }
        // "true" shows the property in the unit's data list.
        [DataMember]
        public string Visibility { get; set; }
    }

    [DataContract]
    public class DocumentProperty : ModelProperty
    {
        // "url" or "pdf"
        [DataMember]
        public string Type { get; set; }
        // The link of a url document, the base64 file of a pdf document.
        [DataMember]
        public string Content { get; set; }
        /// <summary>
        /// Not a data member, so the data contract serializer leaves it out.
        /// </summary>
        public string FileName { get; set; }
    }

    public class ModelProperties : List<ModelProperty>
    {
        // The value of the property with the given ID converted to T, or the default value when there is no such property.
        public T GetPropertyValue<T>(string id, T defaultValue = default(T))
        {
            ModelProperty property = Find(p => p.ID == id);
            // Lookup is by exact ID and takes the first match. The text is converted with the
            // invariant culture, so "1.5" reads as 1.5 on any locale; text that does not convert
            // throws instead of falling back to the default.
            return property == null ? defaultValue : (T)Convert.ChangeType(property.Value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    [DataContract]
    public class MaintenanceZone
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public double Length { get; set; }
        [DataMember]
        public double Width { get; set; }
        [DataMember]
        public double Height { get; set; }
        // Relative to the unit's position.
        [DataMember]
        public Point3D Position { get; set; }
        [DataMember]
        public Vector3D Direction { get; set; }
        [DataMember]
        public Vector3D Normal { get; set; }
        [DataMember]
        public string ObjectHandle { get; set; }
    }

    [DataContract]
    public class AhuConnection
    {
        public AhuConnection()
        {
        }

        public AhuConnection(string id)
        {
            ID = id;
        }

        public AhuConnection(string id, string systemType, string systemId, double dim1, double dim2, Point3D positionInMainPart, Vector3D directionInMainPart, Vector3D normalInMainPart, string connectionType)
        {
            ID = id;
            SystemType = systemType;
            SystemID = systemId;
            Dim1 = dim1;
            Dim2 = dim2;
            PositionInMainPartCS = positionInMainPart;
            DirectionInMainPartCS = directionInMainPart;
            NormalInMainPartCS = normalInMainPart;
            ConnectionType = connectionType;
        }

        [DataMember]
        public string ID { get; set; }
        // supply, extract, outdoor or exhaust
        [DataMember]
        public string SystemType { get; set; }
        [DataMember]
        public string SystemID { get; set; }
        // duct or pipe
        [DataMember]
        public string ConnectionType { get; set; }
        [DataMember]
        public bool ConnectionStatus { get; set; }
        [DataMember]
        public double Dim1 { get; set; }
        [DataMember]
        public double Dim2 { get; set; }
        [DataMember]
        public Point3D PositionInMainPartCS { get; set; }
        [DataMember]
        public Vector3D DirectionInMainPartCS { get; set; }
        [DataMember]
        public Vector3D NormalInMainPartCS { get; set; }
        // Airflow and pressure drop of the connected ductwork.
        [DataMember]
        public double AirFlow_ls { get; set; }
        [DataMember]
        public double Dp_Pa { get; set; }
        // The ductwork pressure drop range that the unit allows.
        [DataMember]
        public double DpMin_Pa { get; set; }
        [DataMember]
        public double DpMax_Pa { get; set; }

        /// <summary>
        /// The base throws NotSupportedException, so calls succeed only on a type that overrides
        /// this.
        /// </summary>
        public virtual void WriteConnectionStubDuctData()
        {
            throw new NotSupportedException("A connection without a CAD platform has no stub to write to.");
        }

        public virtual void WriteConnectionStubPipeData()
        {
            throw new NotSupportedException("A connection without a CAD platform has no stub to write to.");
        }
    }

    [DataContract]
    [KnownType("GetKnownTypes")]
    public class PluginAhu
    {
        // The allowed relative difference between the unit's and the ductwork's airflows and pressure drops.
        public const double Tolerance = 0.1;

        public PluginAhu()
        {
            // Sets empty strings and lists, so a new unit never has null collections.
            InitializeData();
        }

        [DataMember]
        public string ID { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string ParentID { get; set; }
        [DataMember]
        public string Vendor { get; set; }
        [DataMember]
        public string SystemID { get; set; }
        [DataMember]
        public string DxfFileName { get; set; }
        [DataMember]
        public bool IsComponent { get; set; }
        [DataMember]
        public bool MZonesVisible { get; set; }
        [DataMember]
        public ModelProperties Properties { get; set; }
        [DataMember]
        public List<DocumentProperty> Documents { get; set; }
        [DataMember]
        public List<AhuConnection> Connections { get; set; }
        [DataMember]
        public List<MaintenanceZone> MaintenanceZones { get; set; }
        [DataMember]
        public List<PluginAhu> Childs { get; set; }
        /// <summary>
        /// Selected and UpdateAction have no DataMember, so the data contract serializer leaves
        /// them out.
        /// </summary>
        public bool Selected { get; set; }
        public UpdateActions UpdateAction { get; set; }
        [XmlIgnore]
        public CustomerData CustomerData { get; set; }

        /// <summary>
        /// AhuProject.GetKnownTypes returns this same list.
        /// </summary>
        public static List<Type> GetKnownTypes()
        {
            return new List<Type> { typeof(PluginAhu), typeof(ModelProperty), typeof(DocumentProperty), typeof(AhuConnection), typeof(MaintenanceZone) };
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            // The data contract serializer does not run the constructor, so this sets the same
            // defaults before members are read. Members absent from the data keep these defaults.
            InitializeData();
        }

        private void InitializeData()
        {
            ID = string.Empty;
            Name = string.Empty;
            ParentID = string.Empty;
            DxfFileName = string.Empty;
            Properties = new ModelProperties();
            Documents = new List<DocumentProperty>();
            Connections = new List<AhuConnection>();
            MaintenanceZones = new List<MaintenanceZone>();
            Childs = new List<PluginAhu>();
        }

        public virtual bool Install()
        {
            throw new NotSupportedException("A unit without a CAD platform cannot be installed.");
        }

        public virtual bool Remove()
        {
            throw new NotSupportedException("A unit without a CAD platform cannot be removed.");
        }

        public virtual void ReadChildComponents()
        {
            throw new NotSupportedException("A unit without a CAD platform has no drawing to read its components from.");
        }

        public virtual string GetAhu()
        {
            return JSonSerializeUtils.SerializeObject(this);
        }

        public virtual void UpdateStaticData(PluginAhu copyFrom)
        {
            // Takes only the system assignment and leaves the unit's own data as it is.
            SystemID = copyFrom.SystemID;
            CopyConnectionSystems(copyFrom);
        }

        public virtual void UpdateData(PluginAhu copyFrom)
        {
            Name = copyFrom.Name;
            DxfFileName = copyFrom.DxfFileName;
            // The lists are assigned, not copied, so both units share them afterwards. Both units
            // end up marked UPDATE_DATA.
            Properties = copyFrom.Properties;
            Documents = copyFrom.Documents;
            MaintenanceZones = copyFrom.MaintenanceZones;
            UpdateAction = UpdateActions.UPDATE_DATA;
            copyFrom.UpdateAction = UpdateAction;
        }

        // Each connection takes the system of the source connection of the same system type; the components take theirs from the source too.
        public void CopyConnectionSystems(PluginAhu source)
        {
            foreach (AhuConnection connection in Connections)
            {
                // The first source connection of the same system type wins, compared without
                // regard to case; a connection without a match keeps its system.
                AhuConnection sourceConnection = source.Connections.Find(c => string.Equals(c.SystemType, connection.SystemType, StringComparison.OrdinalIgnoreCase));
                if (sourceConnection != null)
                {
                    connection.SystemID = sourceConnection.SystemID;
                }
            }
            // Components match against the same top-level source, not against the source's
            // components.
            Childs.ForEach(child => child.CopyConnectionSystems(source));
        }

        // Each duct connection allows the unit's pressure drop of its system type, within the tolerance.
        public void CalculateDpMinMaxLimits()
        {
            foreach (AhuConnection connection in DuctConnections())
            {
                // The property key comes from the connection's system type, so supply reads
                // PressureDropSupply_Pa. A unit pressure drop of 200 Pa gives limits of 180 - 220
                // Pa; a missing property gives 0, so both limits are 0.
                double dp = Math.Abs(Properties.GetPropertyValue<double>(PropertyKey("PressureDrop", connection.SystemType, "_Pa")));
                connection.DpMin_Pa = dp * (1 - Tolerance);
                connection.DpMax_Pa = dp * (1 + Tolerance);
            }
        }

        // Warnings for every active duct connection whose ductwork pressure drop is outside the unit's limits, or whose airflow differs from the unit's by more than the tolerance.
        public virtual IEnumerable<string> Validate(CustomerData customerData, bool checkAirFlows)
        {
            var warnings = new List<string>();
            // Only connected duct connections are checked, and the ductwork value's sign is
            // dropped like the unit's.
            foreach (AhuConnection connection in DuctConnections().Where(c => c.ConnectionStatus))
            {
                double dp = Math.Abs(connection.Dp_Pa);
                // Values on either limit pass; only values strictly lower or higher give a
                // warning.
                if (dp < connection.DpMin_Pa || dp > connection.DpMax_Pa)
                {
                    // A null customerData leaves the customer name blank in the message.
                    warnings.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1}: the {2} ductwork pressure drop {3:0} Pa is outside the unit's range {4:0} - {5:0} Pa.",
                        customerData?.Customer, Name, connection.SystemType, dp, connection.DpMin_Pa, connection.DpMax_Pa));
                }
                if (!checkAirFlows)
                {
                    continue;
                }
                string type = connection.SystemType.ToLowerInvariant();
                // Supply and outdoor connections are compared with the unit's supply airflow, all
                // others with its extract airflow. With 500 l/s the allowed difference is 50 l/s,
                // so 540 passes and 560 gives a warning.
                double airFlow = Properties.GetPropertyValue<double>(PropertyKey("AirFlow", type == "supply" || type == "outdoor" ? "Supply" : "Extract", "_ls"));
                if (Math.Abs(connection.AirFlow_ls - airFlow) > airFlow * Tolerance)
                {
                    warnings.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1}: the {2} ductwork airflow {3:0} l/s differs from the unit's airflow {4:0} l/s.",
                        customerData?.Customer, Name, connection.SystemType, connection.AirFlow_ls, airFlow));
                }
            }
            return warnings;
        }

        private IEnumerable<AhuConnection> DuctConnections()
        {
            // The match is case-sensitive, so a type of "Duct" is not a duct connection.
            return Connections.Where(c => c.ConnectionType != null && c.ConnectionType.Contains("duct"));
        }

        // e.g. ("PressureDrop", "supply", "_Pa") gives "PressureDropSupply_Pa".
        private static string PropertyKey(string prefix, string systemType, string suffix)
        {
            // systemType must be non-empty, because its first character is read.
            return prefix + char.ToUpperInvariant(systemType[0]) + systemType.Substring(1).ToLowerInvariant() + suffix;
        }
    }

    public class AhuProject
    {
        public string ID { get; set; } = string.Empty;
        public List<PluginAhu> Ahus { get; set; } = new List<PluginAhu>();

        public static List<Type> GetKnownTypes()
        {
            return PluginAhu.GetKnownTypes();
        }

        // Reads the project XML of a .mah file; a null encoding takes the one the file declares. A missing file gives null.
        // Each unit gets the pressure drop limits of its own pressure drops.
        public static AhuProject ConvertXmlToProject(string xmlPath, Encoding encoding, List<Type> knownTypes, CustomerData customerData)
        {
            if (!File.Exists(xmlPath))
            {
                return null;
            }
            AhuProject project = Deserialize(encoding == null ? XDocument.Load(xmlPath) : XDocument.Parse(File.ReadAllText(xmlPath, encoding)), knownTypes);
            // Top-level units get limits and customer data. Components get the customer data too,
            // but their limits are not recalculated here.
            foreach (PluginAhu ahu in project.Ahus)
            {
                ahu.CalculateDpMinMaxLimits();
                ahu.CustomerData = customerData;
                ahu.Childs.ForEach(child => child.CustomerData = customerData);
            }
            return project;
        }

        /// <summary>
        /// Unlike ConvertXmlToProject, this gives the units no limits or customer data.
        /// </summary>
        public static AhuProject DeserializeAhusAndComponents(string xml, List<Type> knownTypes)
        {
            return Deserialize(XDocument.Parse(xml), knownTypes);
        }

        // The root's id attribute is the project ID; every direct child element named "ahu" (any case) is a unit,
        // its xsi:type naming a known unit type and its Childs holding the components.
        private static AhuProject Deserialize(XDocument document, List<Type> knownTypes)
        {
            // A root without an id attribute gives an empty project ID.
            var project = new AhuProject { ID = (string)document.Root.Attribute("id") ?? string.Empty };
            foreach (XElement element in document.Root.Elements().Where(e => e.Name.LocalName.Equals("ahu", StringComparison.OrdinalIgnoreCase)))
            {
                // A serializer is built for each element because its root name is the element's
                // exact local name, so Ahu and AHU both deserialize. The known types are passed as
                // extra types so xsi:type can name them, and the namespace is empty.
                var serializer = new XmlSerializer(typeof(PluginAhu), null, knownTypes.ToArray(), new XmlRootAttribute(element.Name.LocalName), string.Empty);
                using (var reader = element.CreateReader())
                {
                    project.Ahus.Add((PluginAhu)serializer.Deserialize(reader));
                }
            }
            return project;
        }
    }
}
