/*
 * Models ventilation products read from product XML. AirDevice is a Product of AirDeviceVariant,
 * with subclasses for fans, silencers, dampers, climate beams and fan coils, and with variant
 * subclasses that add powers and pipe systems. Packages bundle devices for one insertion, DuctData
 * describes ducts, and RoomSettings merges named values across rooms. The XmlInclude and XmlRoot
 * attributes let XmlSerializeUtils pick the right classes when reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace BelviLix.Plugins.Models.Ventilation
{
    public enum InsertMode
    {
        Insert,
        InsertForMcOnly,
        InsertForMcOnlyWithSystem
    }

    /// <summary>
    /// XmlInclude lets XmlSerializer write and read ClimateBeamVariant and FanCoilVariant inside
    /// variant lists typed as AirDeviceVariant, marking them with xsi:type.
    /// </summary>
    [XmlInclude(typeof(ClimateBeamVariant)), XmlInclude(typeof(FanCoilVariant))]
    public class AirDeviceVariant : ProductVariant
    {
        [XmlElement("air_flow")]
        public float AirFlow { get; set; }
        [XmlElement("pressure_drop")]
        public float PressureDrop { get; set; }
        /// <summary>
        /// Properties without XmlElement, such as Offset and UserCode, are written under their own
        /// property names.
        /// </summary>
        public float Offset { get; set; }
        public string UserCode { get; set; }
        [XmlElement("geometry_model_params")]
        public string GeometryModelParams { get; set; }
        [XmlArray("additional_properties"), XmlArrayItem("property")]
        public List<KeyValueItem> AdditionalProperties { get; set; } = new List<KeyValueItem>();
        public string SystemId { get; set; }
        public string DrainageSystemId { get; set; }

        // The geometry model parameters are "NAME=value" pairs separated by ';', e.g. "CL=1;L=300".
        public bool GetGeometryModelParameterValue(string name, out short value)
        {
            // Only the key before the first '=' is trimmed and compared, ignoring case, and the
            // first matching pair wins.
            string pair = (GeometryModelParams ?? string.Empty).Split(';').FirstOrDefault(p => p.Split('=')[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
            value = 0;
            // Trace for "CL=1;L=300" and name "cl": the pair "CL=1" is found and "1" parses,
            // giving true and 1. A missing name gives false and 0. So does a value outside the
            // short range, or a pair without '=', since the whole pair is then parsed.
            return pair != null && short.TryParse(pair.Substring(pair.IndexOf('=') + 1), out value);
        }
    }

    public class AirDevice : Product<AirDeviceVariant>
    {
        public string GeometryModelBase64Encoded { get; set; }
        public string GeometryModelID { get; set; }
        public string ManufArticleNumber { get; set; }
        public string InstallationDefinition { get; set; }
        public int VariantSizeIndex { get; set; }
        public bool? DatabaseExistent { get; set; }
        public bool AddAllVariants { get; set; }
        public bool AllowSymbolSelection { get; set; }
        public string SymbolId { get; set; }
        public string Symbol2dRfaFilename { get; set; }
        public string SymbolSeriesId { get; set; }
        public string AirflowArrowSymbolId { get; set; }
        public byte[] SymbolModelData { get; set; }
        public int SymbolSize { get; set; }
        [XmlIgnore]
        public MemoryStream QpdMemoryStream { get; set; }

        public string GetSelectedVariantUserCode()
        {
            return GetSelectedVariant().UserCode;
        }

        public MemoryStream GetModelStream()
        {
            // Decodes the string again on each call, so each caller gets its own stream at
            // position 0; invalid Base64 throws FormatException.
            return new MemoryStream(Convert.FromBase64String(GeometryModelBase64Encoded));
        }

        // Records are created from this data when no existing product database comes with the device.
        public bool CreateDatabase()
        {
            // Both null and false count as no existing database, so only an explicit true skips
            // creation.
            return DatabaseExistent != true;
        }

        public int GetCollarLengthFromQmodelParams()
        {
            // The lookup result is ignored, so a missing or invalid CL gives 0. A selected variant
            // must exist.
            GetSelectedVariant().GetGeometryModelParameterValue("CL", out short collarLength);
            return collarLength;
        }
    }

    /// <summary>
    /// XmlSerializeUtils.DeserializeObject matches the root element "fan" to this class. The other
    /// subclasses carry no XmlRoot, so they match their class names, e.g. "Silencer".
    /// </summary>
    [XmlRoot("fan")]
    public class Fan : AirDevice
    {
        [XmlElement("device_type")]
        public string DeviceType { get; set; }
        public string FanDescription { get; set; }
        // The product XML the fan was read from.
        [XmlIgnore]
        public string OriginalData { get; set; }
    }

    public class Silencer : AirDevice
    {
    }

    public class FlowDamper : AirDevice
    {
    }

    public class FireDamper : AirDevice
    {
    }

    public class ClimateBeam : AirDevice
    {
    }

    public class ClimateBeamVariant : AirDeviceVariant
    {
        public double CoolingPower { get; set; }
        public double HeatingPower { get; set; }
        public BelviLixProjectSystem CoolingSystem { get; set; }
        public BelviLixProjectSystem CoolingRetSystem { get; set; }
        public BelviLixProjectSystem HeatingSystem { get; set; }
        public BelviLixProjectSystem HeatingRetSystem { get; set; }
    }

    public class FanCoil : AirDevice
    {
    }

    public class FanCoilVariant : AirDeviceVariant
    {
        public double CoolingPower { get; set; }
        public double HeatingPower { get; set; }
        public BelviLixProjectSystem CoolingSupplySystem { get; set; }
        public BelviLixProjectSystem CoolingReturnSystem { get; set; }
        public BelviLixProjectSystem HeatingSupplySystem { get; set; }
        public BelviLixProjectSystem HeatingReturnSystem { get; set; }

        public bool HasCoolingFeature()
        {
            // Only a positive cooling power counts; zero or negative means no cooling feature.
            return CoolingPower > 0;
        }
    }

    public class AirDevicePackageItem
    {
        public AirDevice Device { get; set; }
        public AirDeviceVariant Variant { get; set; }
    }

    public class AirDevicePackage
    {
        public List<AirDevice> Devices { get; set; } = new List<AirDevice>();
        public string UserCode { get; set; }
        public bool CreateInfoText { get; set; }
        public double HeightLevel { get; set; }
        public bool IncludesExhaustDevice { get; set; }
        public AirDevice ExhaustDevice { get; set; }
        public string ExhaustSystemID { get; set; }
        public float ExhaustAirflow { get; set; }
        public bool IncludesOutdoorDevice { get; set; }
        public AirDevice OutdoorDevice { get; set; }
        public string OutdoorSystemID { get; set; }
        public float OutdoorAirflow { get; set; }
        public bool IncludesRoofInlet { get; set; }
        public AirDevicePackageItem Inlet { get; set; }
        public string InletUserCode { get; set; }
    }

    public class DuctData
    {
        // 1 round, 2 rectangular
        public int DuctType { get; set; }
        public double DiameterMm { get; set; }
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public double AirFlowLs { get; set; }
        public double Pressuredrop_Pa { get; set; }
        public string SystemType { get; set; }
    }

    public class FanDuctData : DuctData
    {
    }

    public class DpCurve
    {
        public double FlowRef { get; set; }
        public double DpRef { get; set; }
    }

    // Settings of one room, kept as named values.
    public class RoomSettings
    {
        public List<KeyValueItem> Values { get; set; } = new List<KeyValueItem>();

        // Merges the settings of several rooms: a value that differs between rooms becomes empty.
        public RoomSettings Validate(List<RoomSettings> roomSettings)
        {
            var merged = new RoomSettings();
            // The first room's values serve as the template, or this object's own values when the
            // list is empty. Items found only in later rooms are left out.
            foreach (KeyValueItem item in roomSettings.FirstOrDefault()?.Values ?? Values)
            {
                // TrueForAll is true on an empty list, so with no rooms every template value is
                // kept. Example: rooms with T=20 and T=22 give T empty, while two rooms with T=20
                // give 20.
                bool same = roomSettings.TrueForAll(settings => settings.Values.Exists(v => v.Item == item.Item && v.Value == item.Value));
                // Each merged item is newly built, so the inputs stay unchanged; Guid, Shared and
                // Visible come from the template item.
                merged.Values.Add(new KeyValueItem { Guid = item.Guid, Item = item.Item, Value = same ? item.Value : string.Empty, Shared = item.Shared, Visible = item.Visible });
            }
            return merged;
        }
    }
}

namespace BelviLix.Plugins.Models.Extensions
{
    using BelviLix.Plugins.Models.Ventilation;

    public static class AirDeviceExtensions
    {
        public static bool IsFanType(this AirDevice airDevice)
        {
            // Subclasses of Fan also count, since is matches derived types.
            return airDevice is Fan;
        }
    }
}
