using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BelviLix.Plugins.AutoCAD.AHU;
using BelviLix.Plugins.AutoCAD.Utils;
using BelviLix.Plugins.MagiCOM;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;
using BelviLix.Plugins.Models.Device;
using BelviLix.Plugins.Models.Ventilation;

namespace BelviLix.Plugins.AutoCAD
{
    /// <summary>
    /// Reads units, components and ductwork data from the objects the user picks.
    /// </summary>
    public static class BelviLixMgr
    {
        private static readonly string[] DuctSystemTypes = { string.Empty, "supply", "extract", "exhaust", "outdoor" };

        public static List<BaseBelviLixAhu> SelectBelviLixAhuOrComponent(string prompt, bool multiple,
            CustomerData customerData, bool includeComponents, bool separateInletAndOutlet)
        {
            return SelectBelviLixAhuOrComponent(prompt, multiple, new List<CustomerData> { customerData },
                includeComponents, separateInletAndOutlet);
        }

        /// <summary>
        /// The units read from the Xrecords of the picked objects, of any of the customers, with their
        /// components read from the drawing. A picked component is returned itself with
        /// includeComponents, else its unit; with separateInletAndOutlet each unit brings its related
        /// unit. Null when the user cancels.
        /// </summary>
        public static List<BaseBelviLixAhu> SelectBelviLixAhuOrComponent(string prompt, bool multiple,
            List<CustomerData> customerDataList, bool includeComponents, bool separateInletAndOutlet)
        {
            var handles = new Queue<string>(ACADUtils.SelectObjects(prompt, out SelectObjectsRetVal retVal, !multiple));
            if (retVal == SelectObjectsRetVal.Cancel)
            {
                return null;
            }
            var units = new List<BaseBelviLixAhu>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (handles.Count > 0)
            {
                string handle = handles.Dequeue();
                BaseBelviLixAhu unit = seen.Add(handle) ? ReadUnit(handle, customerDataList) : null;
                if (unit is BelviLixAhuComponent component && !includeComponents)
                {
                    handles.Enqueue(component.ParentHandle);
                }
                else if (unit != null)
                {
                    (unit as BelviLixAhu)?.ReadChildComponents();
                    if (separateInletAndOutlet && !string.IsNullOrEmpty(unit.RelatedAhusHandle))
                    {
                        handles.Enqueue(unit.RelatedAhusHandle);
                    }
                    units.Add(unit);
                }
            }
            return units;
        }

        /// <summary>
        /// The picked ductworks give the unit's duct connection of their system type its system,
        /// airflow and pressure drop; Esc leaves the unit without ductwork data. A unit whose inlet
        /// and outlet are one moves the same air from outdoor to supply and from extract to exhaust,
        /// so a side without a picked ductwork takes the other side's airflow.
        /// </summary>
        public static void GetAirFlowsAndPressureDrops(string prompt, PluginAhu ahu, CustomerData customerData,
            bool separateInletAndOutlet)
        {
            MagiComUtils magiCom = MagiComUtils.GetMagiComUtilsInstance();
            AcadHandlesList picked = ACADUtils.SelectObjects(customerData.ApplicationName + ": " + prompt, out _,
                false);
            foreach (string handle in picked.Where(h => magiCom.IsPartOfType(h, "EWAPART_DUCT")))
            {
                int type = (int)magiCom.GetPartAttribute(handle, "/part/system/type/id",
                    MagiDefines.EWA_SystemType.EWA_SYS_NONE);
                string systemId = magiCom.GetPartAttribute(handle, "/part/system/id", string.Empty);
                AhuConnection connection = type > 0 && type < DuctSystemTypes.Length
                    ? Connection(ahu, DuctSystemTypes[type]) : null;
                if (connection == null)
                {
                    continue;
                }
                if (connection.ConnectionStatus && connection.SystemID != systemId)
                {
                    throw new ApplicationException("Select one " + connection.SystemType
                        + " ductwork for the air handling unit.");
                }
                connection.SystemID = systemId;
                connection.AirFlow_ls = magiCom.GetPartAttribute(handle, "/part/qv_sizingflow/ls", 0d);
                connection.Dp_Pa = magiCom.GetPartAttribute(handle, "/part/p_sizingflow/pa", 0d);
                connection.ConnectionStatus = true;
            }
            // Index i and 5 - i name the two sides of one air stream: supply and outdoor, extract and exhaust.
            for (int i = 1; i < DuctSystemTypes.Length && !separateInletAndOutlet; i++)
            {
                AhuConnection other = ahu.Connections.Find(c => c.ConnectionStatus
                    && string.Equals(c.SystemType, DuctSystemTypes[5 - i], StringComparison.OrdinalIgnoreCase));
                if (other != null && !Connection(ahu, DuctSystemTypes[i]).ConnectionStatus)
                {
                    Connection(ahu, DuctSystemTypes[i]).AirFlow_ls = other.AirFlow_ls;
                }
            }
            // The sizing programs read the ductwork's values from the unit's properties, e.g.
            // AirFlowSupply_ls and PressureDropSupply_Pa.
            foreach (AhuConnection c in ahu.Connections.Where(c => c.ConnectionStatus || c.AirFlow_ls != 0))
            {
                string type = char.ToUpperInvariant(c.SystemType[0]) + c.SystemType.Substring(1);
                ahu.Properties.Add(new ModelProperty
                {
                    ID = "AirFlow" + type + "_ls",
                    Value = c.AirFlow_ls.ToString(CultureInfo.InvariantCulture)
                });
                ahu.Properties.Add(new ModelProperty
                {
                    ID = "PressureDrop" + type + "_Pa",
                    Value = c.Dp_Pa.ToString(CultureInfo.InvariantCulture)
                });
            }
        }

        public static DuctData ReadDuctData(string applicationName, string prompt)
        {
            return ReadDuct<DuctData>(applicationName + prompt, true, out _);
        }

        public static FanDuctData ReadFanDuctData(string applicationName, string prompt, bool bendIsAllowed)
        {
            return ReadDuct<FanDuctData>(applicationName + prompt, bendIsAllowed, out _);
        }

        /// <summary>
        /// The device takes the system of the picked duct or bend; Esc continues without data unless
        /// the data is required.
        /// </summary>
        public static DuctData GetDataFromDuctOrBend(string prompt, PluginDevice device, CustomerData customerData,
            bool required)
        {
            DuctData data = ReadDuct<DuctData>(customerData.ApplicationName + ": " + prompt, true, out string handle);
            if (handle == null && required)
            {
                throw new ApplicationException("A duct or bend must be selected.");
            }
            device.SystemID = handle == null ? device.SystemID
                : MagiComUtils.GetMagiComUtilsInstance().GetPartAttribute<string>(handle, "/part/system/id");
            return data;
        }

        /// <summary>
        /// The data of the duct (or bend) the user picks; another object is asked for again. Esc gives
        /// empty data, an empty pick null.
        /// </summary>
        private static T ReadDuct<T>(string prompt, bool bendIsAllowed, out string handle) where T : DuctData, new()
        {
            MagiComUtils magiCom = MagiComUtils.GetMagiComUtilsInstance();
            while (true)
            {
                AcadHandlesList picked = ACADUtils.SelectObjects(prompt, out SelectObjectsRetVal retVal, true);
                handle = picked.FirstOrDefault();
                if (retVal != SelectObjectsRetVal.Ok)
                {
                    return retVal == SelectObjectsRetVal.Cancel ? new T() : null;
                }
                if (magiCom.IsPartOfType(handle, "EWAPART_DUCT")
                    || (bendIsAllowed && magiCom.IsPartOfType(handle, "EWAPART_BEND")))
                {
                    break;
                }
                ACADUtils.WriteMessage(bendIsAllowed ? "The object is not a duct or a bend."
                    : "The object is not a duct.");
            }
            bool rectangular = magiCom.GetPartAttribute(handle, "/part/shape/name", string.Empty).ToLower()
                .Contains("rect");
            return new T
            {
                AirFlowLs = magiCom.GetPartAttribute(handle, "/part/qv_sizingflow/ls", 0d),
                Pressuredrop_Pa = magiCom.GetPartAttribute(handle, "/part/p_sizingflow/pa", 0d),
                SystemType = magiCom.GetPartAttribute(handle, "/part/system/type/id",
                    MagiDefines.EWA_SystemType.EWA_SYS_NONE).ToString(),
                DuctType = rectangular ? 2 : 1,
                DiameterMm = rectangular ? 0 : magiCom.GetPartAttribute(handle, "/part/diameter", 0d),
                WidthMm = rectangular ? magiCom.GetPartAttribute(handle, "/part/width", 0d) : 0,
                HeightMm = rectangular ? magiCom.GetPartAttribute(handle, "/part/height", 0d) : 0
            };
        }

        /// <summary>
        /// The unit's connection of the system type, added when it has none.
        /// </summary>
        private static AhuConnection Connection(PluginAhu ahu, string systemType)
        {
            AhuConnection connection = ahu.Connections.Find(c => string.Equals(c.SystemType, systemType,
                StringComparison.OrdinalIgnoreCase));
            if (connection == null)
            {
                connection = new AhuConnection(systemType) { SystemType = systemType, ConnectionType = "duct" };
                ahu.Connections.Add(connection);
            }
            return connection;
        }

        /// <summary>
        /// With BelviLix each stub connection takes the airflow and pressure drop of the duct
        /// connected to its stub, so checks see the ductwork as it is now.
        /// </summary>
        private static void ReadDuctworks(BaseBelviLixAhu unit)
        {
            MagiComUtils magiCom = MagiComUtils.GetMagiComUtilsInstance();
            foreach (AutoCADAhuConnection c in unit.Connections.OfType<AutoCADAhuConnection>()
                .Where(c => !string.IsNullOrEmpty(c.Handle) && magiCom.IsBelviLixLoaded(20130400, true)))
            {
                string duct = magiCom.GetPartAttribute(c.Handle, "/part/connection[0]/connectedto", string.Empty);
                if (duct.Length > 0 && duct != "0")
                {
                    c.AirFlow_ls = magiCom.GetPartAttribute(duct, "/part/qv_sizingflow/ls", c.AirFlow_ls);
                    c.Dp_Pa = magiCom.GetPartAttribute(duct, "/part/p_sizingflow/pa", c.Dp_Pa);
                }
            }
        }

        private static BaseBelviLixAhu ReadUnit(string handle, List<CustomerData> customerDataList)
        {
            foreach (CustomerData customerData in customerDataList)
            {
                try
                {
                    string data = BaseBelviLixAhu.ReadAhu(handle, customerData);
                    BaseBelviLixAhu unit = string.IsNullOrEmpty(data) ? null : BelviLixAhu.CreateAhu(data);
                    if (unit == null)
                    {
                        continue;
                    }
                    unit = unit.IsComponent ? BelviLixAhuComponent.CreateAhu(data) : unit;
                    unit.CustomerData = customerData;
                    (unit as BelviLixAhu)?.InitializeProperties();
                    unit.Handle = handle;
                    unit.Position = ACADUtils.GetPosition(handle);
                    ReadDuctworks(unit);
                    return unit;
                }
                catch (Exception)
                {
                    // Not this customer's unit data.
                }
            }
            return null;
        }
    }
}

// Named by AutoCADDevicePluginApplication's usings; BelviLixMgr does the duct pick there without a window.
namespace BelviLix.Plugins.AutoCAD.AHU.DuctConnect.Windows
{
}
