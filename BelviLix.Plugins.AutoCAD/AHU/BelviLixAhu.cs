/*
 * Represents an air handling unit that is stored in the drawing as JSON and copied between
 * instances by the update methods. Install and InstallToDrw place it either as a MagiCOM custom
 * object with connections and child components, or as a plain AutoCAD block when the MagiCOM check
 * fails. Show and hide add or remove maintenance-zone objects in the AHU's package part list. Both
 * record the new visibility state in the AHU's Xrecord. ReadChildComponents rebuilds Childs from
 * drawing parts whose parent attribute holds this AHU's handle, or only prunes it when the check
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Media3D;
using System.Runtime.Serialization;
using System.IO;
using System.Reflection;

using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.Geometry;
using BelviLix.Plugins.AutoCAD.Utils;
using BelviLix.Plugins.MagiCOM;
using BelviLix.Plugins.Models.AHU;

namespace BelviLix.Plugins.AutoCAD.AHU
{
    /// <summary>
    /// GetKnownTypes extends the base list with this class and the component class, so the
    /// serializer can resolve both when they appear in the data.
    /// </summary>
    [DataContract]
    [KnownType("GetKnownTypes")]
    public class BelviLixAhu : BaseBelviLixAhu
    { 
        public BelviLixAhu()
        {
            // While CustomerData is still null, the generic unit name is used for MagiPartType.
            InitializeProperties();
        }
        public static List<Type> GetKnownTypes()
        {
            List<Type> types = BaseBelviLixAhu.GetKnownTypes();
            types.Add(typeof(BelviLixAhu));
            types.Add(typeof(BelviLixAhuComponent));
            return types;
        }
        public void InitializeProperties()
        {
            if (CustomerData != null)
                MagiPartType = string.Format("{0} AHU", CustomerData.Customer);
            else
                MagiPartType = "BelviLix Air Handling Unit";
        }

        /// <summary>
        /// Serializers that honor this callback skip the constructor, so MagiPartType is set here
        /// before member data is read.
        /// </summary>
        [OnDeserializing()]
        private void OnDeserializingMethod(StreamingContext context)
        {
            InitializeProperties();
        }

        #region Installation, Copy, Update and Remove methods

        public override bool Install()
        {
            // Installation always starts at the origin and passes move=true, so InstallToDrw ends
            // by calling Move.
            Position = new Point3D(0, 0, 0);
            return InstallToDrw(true);
        }

        public override void UpdateStaticData(PluginAhu copyFrom)
        {
            // Throws InvalidCastException if copyFrom is not a BelviLixAhu.
            BelviLixAhu from = (BelviLixAhu)copyFrom;
            RelatedAhusHandle = from.RelatedAhusHandle;
            SystemID = from.SystemID;
        }

        public override void UpdateData(PluginAhu copyFrom)
        {
            BelviLixAhu from = (BelviLixAhu)copyFrom;
            // The incoming copy takes this object's handle and connection handles, so the data
            // saved below belongs to the entity already in the drawing.
            from.Handle = Handle;
            from.CopyConnectionHandles(this);
            // Connections are kept as there are not recalculated
            Connections = from.Connections;

            // Save AHU to drawing data.
            from.SaveAhu();

            // Only the exact types "duct" and "pipe" get stub data written; any other connection
            // type is skipped.
            foreach (var con in Connections)
            {
                if (con.ConnectionType == "duct")
                {
                    con.WriteConnectionStubDuctData();
                }
                else if (con.ConnectionType == "pipe")
                {
                    con.WriteConnectionStubPipeData();

                }
            }

            UpdateAction = UpdateActions.UPDATE_DATA;
            Selected = false;
            // Both instances get the same action and selection state, so either one reflects the
            // finished update.
            copyFrom.UpdateAction = UpdateAction;
            copyFrom.Selected = Selected;
        }

        public bool ShowMaintenanceZones()
        {
            // With no zones there is nothing to draw; the user is told and false is returned.
            if (base.MaintenanceZones == null || base.MaintenanceZones.Count == 0)
            {
                MessageBox.Show("No maintenance zones defined for the selected air handling unit.", CustomerData.ApplicationName);
                return false;
            }

            // Captured before the try block so both the success path and the catch can restore it.
            var currentCeltScale = ACADUtils.GetCeltScale();
            try
            {
                MagiComUtils magiComUtils = BelviLix.Plugins.MagiCOM.MagiComUtils.GetMagiComUtilsInstance();

                Point3d ahuPosition = new Point3d(base.Position.X, base.Position.Y, base.Position.Z);
                // The zone geometry file is expected next to the plugin assembly.
                string zonemodelPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), BelviLixAhu.zoneGeometryModelName);

                // Zone handles are appended to this list and written back after the loop, so the
                // zones become parts of the AHU package.
                var packageList = magiComUtils.GetPackagePartList(base.Handle);

                // Line type scale is forced to 100 while zones are created so the Hidden line type
                // is applied at that scale, then restored afterwards, after an exception too.
                ACADUtils.SetCeltScale(100);

                foreach (var zone in base.MaintenanceZones)
                {
                    // Zone positions are offsets from the AHU position, e.g. AHU at (1000,0,0)
                    // plus zone (0,500,0) gives (1000,500,0).
                    var pt = ACADUtils.AcadPointToDotNetPoint(ahuPosition.Add(new Vector3d(zone.Position.X, zone.Position.Y, zone.Position.Z)));

                    // The model file is copied into a fresh stream for every zone, and each stream
                    // is closed after its geometry is set.
                    var strQModelStream = new System.IO.MemoryStream();
                    using (var fileStream = new FileStream(zonemodelPath, FileMode.Open, FileAccess.Read))
                    {
                        fileStream.CopyTo(strQModelStream);
                    }

                    // For a zone of 1200 x 800 x 2000 this gives "L=1200;W=800;H=2000".
                    string data = string.Format("L={0};W={1};H={2}",
                        zone.Length, zone.Width, zone.Height);

                    var handle = magiComUtils.CreateCustomObjectWithCustomClass(base.SystemID, pt, zone.Direction, zone.Normal,
                        zoneLayerName, zone.Name, "maintenance_zones", "zone");

                    magiComUtils.SetGeometryForCustomObject_QModel(handle, strQModelStream, data);
                    var error = magiComUtils.SetLineTypeDefinition(handle, zoneLayerName, "white/black", "Hidden");
                    // A line type error is reported, but the zone is still kept and registered.
                    if (error != 0)
                    {
                        MessageBox.Show("Failed to set line type for maintenance zones.", CustomerData.ApplicationName);
                    }

                    strQModelStream.Close();

                    packageList.Add(handle);
                    // The handle is stored so HideMaintenanceZones can find and delete this zone
                    // later.
                    zone.ObjectHandle = handle;
                }

                magiComUtils.SetPackagePartList(base.Handle, packageList);
                base.MZonesVisible = true;

                // The AHU JSON, including MZonesVisible and the new zone handles, is saved back to
                // its Xrecord.
                XDataUtils.SetXrecord(base.Handle, base.CustomerData.XRecordApplicationName, base.CustomerData.XRecordVariableName, this.GetAhu());

                ACADUtils.SetCeltScale(currentCeltScale);
            }
            catch (Exception)
            {
                // Restores the line type scale and reports failure; zones created before the error
                // are not rolled back here.
                ACADUtils.SetCeltScale(currentCeltScale);
                MessageBox.Show("Error occured in showing maintenance zones.", CustomerData.ApplicationName);
                return false;
            }

            return true;

        }

        public bool HideMaintenanceZones()
        {
            var success = true;

            // No zones means nothing to hide, which counts as success.
            if (base.MaintenanceZones == null || base.MaintenanceZones.Count == 0)
            {
                return true;
            }

            try
            {
                MagiComUtils magiComUtils = BelviLix.Plugins.MagiCOM.MagiComUtils.GetMagiComUtilsInstance();
                var packageList = magiComUtils.GetPackagePartList(base.Handle);

                // Zone handles are taken out of the package list before the objects are deleted.
                base.MaintenanceZones.ForEach(zone => packageList.Remove(zone.ObjectHandle));
                magiComUtils.SetPackagePartList(base.Handle, packageList);

                foreach (var zone in base.MaintenanceZones)
                {
                    // A failed delete clears that zone's handle and makes the result false, but
                    // the remaining zones are still processed.
                    if (!ACADUtils.DeleteObject(zone.ObjectHandle))
                    {
                        zone.ObjectHandle = string.Empty;
                        success = false;
                    }
                }

                base.MZonesVisible = false;

                XDataUtils.SetXrecord(base.Handle, base.CustomerData.XRecordApplicationName, base.CustomerData.XRecordVariableName, this.GetAhu());
            }
            catch (Exception)
            {
                MessageBox.Show("Error occured in hiding maintenance zones.", CustomerData.ApplicationName);
                success = false;
            }

            return success;
        }

        public void RemoveChildren(bool onlyManualUpdated = false)
        {
            // Iterates backwards so RemoveAt does not shift indices that are still to be visited.
            for (int i = Childs.Count - 1; i >= 0; --i)
            {
                BelviLixAhuComponent ahu = (BelviLixAhuComponent)Childs[i];
                // With onlyManualUpdated false every child is removed; with true only children
                // marked UPDATE_MANUAL are removed.
                if ((onlyManualUpdated && ahu.UpdateAction == UpdateActions.UPDATE_MANUAL) || !onlyManualUpdated)
                {
                    // The first failure throws, and children already removed stay removed.
                    if (ahu.Remove())
                        Childs.RemoveAt(i);
                    else
                        throw new Exception("Failed to remove external duct component from the drawing.");
                }
            }
        }

        public override void ReadChildComponents()
        {
            // When this check fails, Childs is not rebuilt; only children whose handles no longer
            // exist in the drawing are dropped.
            if (!MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400, true))
            {
                var handles = ACADUtils.GetAllObjectHandles();
                Childs.RemoveAll(c => !handles.ToList().Contains(((BaseBelviLixAhu)c).Handle));
                return;
            }

            // Childs is emptied before the rebuild, so an exception in the loop leaves a partial
            // list.
            Childs.Clear();
            try
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                var parts = MagiComUtils.GetMagiComUtilsInstance().FindParts("BelviLix Component", "MAGIPathwayDevice", parameters);
                foreach (var partHandle in parts)
                {
                    // Only parts whose parent attribute equals this AHU's handle become its
                    // children.
                    if (MagiComUtils.GetMagiComUtilsInstance().GetPartAttribute<string>(partHandle, ParentAhuAttributeName) == Handle)
                    {
                        BelviLixAhuComponent ahu = BelviLixAhuComponent.CreateAhu(BaseBelviLixAhu.ReadAhu(partHandle, CustomerData));
                        ahu.CustomerData = CustomerData;

                        // A component read with an empty stored handle takes the handle of the
                        // part it came from.
                        if (ahu.Handle == string.Empty)
                        {
                            ahu.Handle = partHandle;
                        }

                        ahu.Position = MagiComUtils.GetMagiComUtilsInstance().GetPartAttribute<Point3D>(ahu.Handle, "/part/position/wcs");
                        // The installation height is the rounded Z coordinate, e.g. 2499.6 becomes
                        // 2500.
                        ahu.InstallationHeight_mm = Math.Round(ahu.Position.Z);

                        Childs.Add(ahu);
                    }
                }
            }
            catch (Exception)
            {
                ; // fails without BelviLix installed
            }
        }

        public bool IsConnectedToDucts()
        {
            // Starts as true, so an AHU with no active connections counts as connected.
            bool isConnected = true;
            MagiComUtils magiComUtils = BelviLix.Plugins.MagiCOM.MagiComUtils.GetMagiComUtilsInstance();
            foreach (BelviLixAhuConnection c in Connections.Where(c => c.ConnectionStatus))
            {
                string connectedTo = magiComUtils.GetPartAttribute<string>(c.Handle, "/Part/Connection[0]/ConnectedTo");
                // A null, empty or "0" ConnectedTo value on any active connection gives false.
                if (connectedTo == null || connectedTo.Equals(string.Empty) || connectedTo.Equals("0"))
                {
                    isConnected = false;
                    break;
                }
            }

            return isConnected;
        }

        public bool IsCalculated()
        {
            // Any type containing "duct" is included, unlike the exact match in UpdateData.
            var ductConns = Connections.FindAll(conn => conn.ConnectionType.Contains("duct"));
            const double eps = 0.001;
            foreach (var conn in ductConns)
            {
                // A pressure drop within 0.001 Pa of zero marks the unit as not calculated; with
                // no duct connections the result is true.
                if (Math.Abs(conn.Dp_Pa) < eps)
                    return false;
            }

            return true;
        }

        public override string GetAhu()
        {
            // Produces the JSON stored in the Xrecord; CreateAhu below reads it back.
            return JSonSerializeUtils.SerializeObject(this);
        }

        internal static BelviLixAhu CreateAhu(string objData)
        {
            return JSonSerializeUtils.DeserializeObject<BelviLixAhu>(objData);
        }

        protected override bool InstallToDrw(bool move, bool convertUCS = true)
        {
            string dxfBlock = CreateACADBlockFromDXF(CustomerData.ApplicationName);
            // An empty block name means the block could not be created, so installation is
            // aborted.
            if (dxfBlock == string.Empty)
            {
                return false;
            }

            if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400, true))
            {
                // On success, each child is pointed at this AHU's handle, and the unit is moved
                // only when requested.
                if (CreateCustomObjectWithConnections(convertUCS))
                {
                    foreach (BelviLixAhuComponent ahu in Childs)
                    {
                        try
                        {
                            ahu.ParentHandle = Handle;
                        }
                        catch (Exception)
                        {
                            ; // If BelviLix is not installed we end up here
                        }
                    }

                    return move ? Move(true) : true;
                }
            }
            else
            {
                // Without the MagiCOM object model, the block is inserted with the AHU JSON as its
                // data.
                return InstallToPureAutoCAD(dxfBlock, GetAhu());
            }

            // Reached only when the custom object could not be created.
            return false;  
        }
        #endregion

        // maintenance zones
        private static string zoneGeometryModelName = "mzone_box_001.qmd";
        /// <summary>
        /// Layer used both when creating zone objects and when setting their Hidden line type.
        /// </summary>
        private static string zoneLayerName = "Maintenance Zones";
    }
}
