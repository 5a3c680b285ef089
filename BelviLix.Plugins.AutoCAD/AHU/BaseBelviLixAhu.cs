using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using BelviLix.Plugins.AutoCAD.Utils;
using BelviLix.Plugins.MagiCOM;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BelviLix.Plugins.AutoCAD.AHU
{
    /// <summary>
    /// A unit or component in the drawing: with BelviLix a MagiCOM object with a connection stub per
    /// connection, otherwise a block; its serialized data is kept in the object's Xrecord under the
    /// customer's application and variable names.
    /// </summary>
    [DataContract]
    [KnownType("GetKnownTypes")]
    public class BaseBelviLixAhu : PluginAhu
    {
        /// <summary>
        /// The MagiCOM attribute of a component that holds its unit's handle.
        /// </summary>
        public const string ParentAhuAttributeName = "/part/parentahu/handle";

        public BaseBelviLixAhu()
        {
            InitializeBase();
        }

        [DataMember]
        public string Handle { get; set; }
        /// <summary>
        /// No DataMember: read from the drawing object.
        /// </summary>
        public Point3D Position { get; set; }
        public Vector3D Direction { get; set; }
        public Vector3D Normal { get; set; }
        [XmlIgnore]
        public string CustomPartGeometry_ACAD_BlockName { get; set; }
        public string MagiPartType { get; set; }
        [DataMember]
        public string RelatedAhusHandle { get; set; }

        public new static List<Type> GetKnownTypes()
        {
            List<Type> types = PluginAhu.GetKnownTypes();
            types.AddRange(new[]
            {
                typeof(BaseBelviLixAhu), typeof(AutoCADAhuConnection), typeof(BelviLixAhuConnection)
            });
            return types;
        }

        /// <summary>
        /// Null when the object has no data of this customer.
        /// </summary>
        public static string ReadAhu(string partHandle, CustomerData customerData)
        {
            return XDataUtils.GetXrecord(partHandle, customerData.XRecordApplicationName,
                customerData.XRecordVariableName);
        }

        /// <summary>
        /// A unit that is not in the drawing, as its install failed (no handle) or its placement was
        /// cancelled (its object erased), is not saved.
        /// </summary>
        public void SaveAhu()
        {
            if (!string.IsNullOrEmpty(Handle) && !ACADUtils.Id(Handle).IsErased)
            {
                XDataUtils.SetXrecord(Handle, CustomerData.XRecordApplicationName, CustomerData.XRecordVariableName,
                    GetAhu());
            }
        }

        /// <summary>
        /// Each connection takes the stub of the source's connection with the same ID.
        /// </summary>
        public void CopyConnectionHandles(BaseBelviLixAhu source)
        {
            foreach (AutoCADAhuConnection connection in Connections.OfType<AutoCADAhuConnection>())
            {
                connection.Handle = source.Connections.OfType<AutoCADAhuConnection>()
                    .FirstOrDefault(c => c.ID == connection.ID)?.Handle ?? connection.Handle;
            }
        }

        /// <summary>
        /// The changed unit keeps this unit's systems and related unit; this unit leaves the drawing
        /// so the changed one is installed instead.
        /// </summary>
        public void Replace(PluginAhu changed)
        {
            changed.UpdateStaticData(this);
            Remove();
        }

        public override bool Install()
        {
            return InstallToDrw(true);
        }

        /// <summary>
        /// Erases the object with its package parts (connection stubs, zones); false when that fails.
        /// </summary>
        public override bool Remove()
        {
            MagiComUtils magiCom = MagiComUtils.GetMagiComUtilsInstance();
            try
            {
                if (!magiCom.IsBelviLixLoaded(20130400, true))
                {
                    return ACADUtils.DeleteObject(Handle);
                }
                AcadHandlesList parts = magiCom.GetPackagePartList(Handle);
                parts.Add(Handle);
                magiCom.ErasePart(parts);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The block comes from the DXF file DxfFileName in the application's temp folder and is named
        /// after it; "" when that fails. The document is locked while the block is written.
        /// </summary>
        public string CreateACADBlockFromDXF(string applicationName)
        {
            try
            {
                using (var dxf = new Database(false, true))
                {
                    dxf.DxfIn(Plugins.Utils.GetApplicationTempPath(applicationName) + DxfFileName, null);
                    string blockName = Path.GetFileNameWithoutExtension(DxfFileName.Replace('\\', '/'));
                    using (AcApp.DocumentManager.MdiActiveDocument.LockDocument())
                    {
                        HostApplicationServices.WorkingDatabase.Insert(blockName, dxf, false);
                    }
                    return CustomPartGeometry_ACAD_BlockName = blockName;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The block placed by the user from the unit's position, the data in its Xrecord; false when
        /// placing is cancelled.
        /// </summary>
        public bool InstallToPureAutoCAD(string blockName, string serializedData)
        {
            CustomerData names = CustomerData ?? CustomerData.CustomerSpecificData;
            Handle = ACADUtils.Transact(t =>
            {
                var blocks = (BlockTable)t.GetObject(HostApplicationServices.WorkingDatabase.BlockTableId,
                    OpenMode.ForRead);
                var reference = new BlockReference(new Point3d(Position.X, Position.Y, Position.Z), blocks[blockName]);
                ACADUtils.Space(t, OpenMode.ForWrite).AppendEntity(reference);
                t.AddNewlyCreatedDBObject(reference, true);
                return reference.Handle.ToString();
            });
            if (JigglerUtils.Jigg(new AcadHandlesList(Handle), Position) != JigglerUtils.JigglingResult.Retry)
            {
                ACADUtils.DeleteObject(Handle);
                return false;
            }
            Position = ACADUtils.GetPosition(Handle);
            XDataUtils.SetXrecord(Handle, names.XRecordApplicationName, names.XRecordVariableName, serializedData);
            return true;
        }

        /// <summary>
        /// The MagiCOM object at the unit's position and frame (from the current UCS with convertUCS), a
        /// connection stub for each connection in its package, and the unit's data saved on it.
        /// </summary>
        public bool CreateCustomObjectWithConnections(bool convertUCS)
        {
            try
            {
                MagiComUtils magiCom = MagiComUtils.GetMagiComUtilsInstance();
                Vector3D x = Direction, z = Normal;
                x.Normalize();
                z.Normalize();
                Vector3D y = Vector3D.CrossProduct(z, x);
                var m = new Matrix3D(x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0,
                    Position.X, Position.Y, Position.Z, 1);
                var main = new AutoCADAhuConnection(string.Empty, string.Empty, 0, 0, new Point3D(),
                    new Vector3D(1, 0, 0), new Vector3D(0, 0, 1), string.Empty);
                main.UpdateWCS(m, convertUCS);
                Handle = magiCom.CreateCustomObjectWithCustomClass(SystemID, main.Position, main.Direction, main.Normal,
                    "0", MagiPartType, "MAGIPathwayDevice", CustomPartGeometry_ACAD_BlockName);
                var package = new AcadHandlesList();
                foreach (AutoCADAhuConnection c in Connections.OfType<AutoCADAhuConnection>())
                {
                    c.UpdateWCS(m, convertUCS);
                    Enum.TryParse("SE_SYSTYPE_" + c.SystemType, true, out MagiDefines.EWA_SystemType systemType);
                    int.TryParse(c.SystemID, out int systemId);
                    bool rectangular = c.Dim2 > 0;
                    var stub = new BelviLixConnectionStub
                    {
                        Id = package.Count,
                        Position = c.Position,
                        Direction = c.Direction,
                        Normal = c.Normal,
                        SysType = systemType,
                        ShapeID = rectangular ? 1 : 0,
                        Diameter = rectangular ? 0 : c.Dim1,
                        Width = rectangular ? c.Dim1 : 0,
                        Height = c.Dim2
                    };
                    c.Handle = magiCom.CreateConnectionStub(
                        c.ConnectionType == "pipe" ? "PipeDevice" : "TerminalDevice", Handle, systemId, (int)systemType,
                        string.Empty, c.AirFlow_ls, c.Dp_Pa, 0, 0, 0, null, null,
                        new List<IBelviLixConnectionStub> { stub });
                    package.Add(c.Handle);
                }
                magiCom.SetPackagePartList(Handle, package);
                SaveAhu();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The unit with its package parts goes to the point the user picks, or with pick false to
        /// Position; Position then holds where it stands. A cancelled pick erases the unit with its
        /// package parts, as a cancelled placement of the plain block does.
        /// </summary>
        public bool Move(bool pick)
        {
            MagiComUtils magiCom = MagiComUtils.GetMagiComUtilsInstance();
            AcadHandlesList parts = magiCom.GetPackagePartList(Handle);
            parts.Add(Handle);
            Point3D from = ACADUtils.GetPosition(Handle);
            if (!pick)
            {
                magiCom.MovePart(parts, from, Direction, Normal, Position, Direction, Normal);
            }
            else if (JigglerUtils.Jigg(parts, from) != JigglerUtils.JigglingResult.Retry)
            {
                Remove();
                return false;
            }
            Position = ACADUtils.GetPosition(Handle);
            return true;
        }

        /// <summary>
        /// The block from the DXF file; with BelviLix the MagiCOM object with its connections, moved
        /// into place when move is set; otherwise the plain block carrying the unit's data.
        /// </summary>
        protected virtual bool InstallToDrw(bool move, bool convertUCS = true)
        {
            string block = CreateACADBlockFromDXF(CustomerData.ApplicationName);
            if (block == string.Empty)
            {
                return false;
            }
            if (!MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400, true))
            {
                return InstallToPureAutoCAD(block, GetAhu());
            }
            return CreateCustomObjectWithConnections(convertUCS) && (!move || Move(true));
        }

        [OnDeserializing]
        private void OnDeserializingMethod(StreamingContext context)
        {
            InitializeBase();
        }

        private void InitializeBase()
        {
            Handle = string.Empty;
            Position = new Point3D(0, 0, 0);
            Direction = new Vector3D(1, 0, 0);
            Normal = new Vector3D(0, 0, 1);
            CustomPartGeometry_ACAD_BlockName = string.Empty;
            MagiPartType = string.Empty;
        }
    }
}
