/*
 * Declares pump products, pump pipe data and the base device type that plug-ins exchange as JSON.
 * Pump is a Product of plain variants plus a value telling how its temporary database was filled.
 * PumpPipeworkData carries the hydraulic values of one pump. PluginDevice is a data contract whose
 * platform-specific members are overridden by derived types.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using static MagiDefines;

namespace BelviLix.Plugins.Models.Pump
{
    public enum TempDatabaseDataSource
    {
        /// <summary>
        /// This is the default value, so a new Pump reports NOT_SET until a source is assigned.
        /// </summary>
        NOT_SET,
        CREATED,
        COPIED
    }

    public class PumpVariant : ProductVariant
    {
    }

    public class Pump : Product<PumpVariant>
    {
        // Set by the product database when it fills the temporary database.
        public TempDatabaseDataSource TempDatabaseDataSource { get; set; }

        public TempDatabaseDataSource GetTempDatabaseDataSource()
        {
            return TempDatabaseDataSource;
        }
    }

    public class PumpPipeworkData
    {
        public EWA_SystemType PumpSystemType { get; set; }
        public double Flow { get; set; }
        public double PressureDrop { get; set; }
        public double PressureDropMbar { get; set; }
        public double CirculationFlow { get; set; }
        public double CirculationPressureDrop { get; set; }
        public double SupplyTemp { get; set; }
        public double CirculationSupplyTemp { get; set; }
    }
}

namespace BelviLix.Plugins.Models.Device
{
    public class DeviceProject
    {
        public List<PluginDevice> Devices { get; set; } = new List<PluginDevice>();
    }

    /// <summary>
    /// The serializer calls GetKnownTypes by name to learn which types it may meet. That method
    /// lists only PluginDevice itself, so no derived type is declared known here.
    /// </summary>
    [DataContract]
    [KnownType("GetKnownTypes")]
    public class PluginDevice
    {
        [DataMember]
        public string ID { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string ClassName { get; set; }
        [DataMember]
        public string UserCode { get; set; }
        [DataMember]
        public string FamilyKey { get; set; }
        [DataMember]
        public string DatabaseFileName { get; set; }
        [DataMember]
        public string SystemID { get; set; }
        /// <summary>
        /// This property is not a DataMember, so it is left out of serialization and is null on a
        /// deserialized device until set again. GetPlatform needs both it and its PlatformSettings.
        /// </summary>
        public CustomerData CustomerData { get; set; }

        public static List<Type> GetKnownTypes()
        {
            return new List<Type> { typeof(PluginDevice) };
        }

        public virtual string GetPlatform()
        {
            return CustomerData.PlatformSettings.PlatformId;
        }

        public virtual string GetPlatformVersion()
        {
            // The base type only throws here and in Install, so these calls work only on a derived
            // type that overrides them.
            throw new NotSupportedException("A device without a CAD platform has no platform version.");
        }

        public virtual bool Install()
        {
            throw new NotSupportedException("A device without a CAD platform cannot be installed.");
        }
    }
}
