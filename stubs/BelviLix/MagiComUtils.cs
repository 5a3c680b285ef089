// Stand-in for the design program BelviLix for AutoCAD (its MagiCOM interface): the project held in memory, loaded from the XML project file that BELVILIX_PROJECT names; each part is a line in the drawing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Media.Media3D;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.QPD;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BelviLix.Plugins.MagiCOM
{
    // The project file (extension .EPJ; its product database is the .qpd file beside it):
    // <project version="20170000" airflowunit="LitersPerSecond" soundattenuation="true" maxproducts="50">
    //   <attribute path="/project/heating/system[0]/temp/supply">70</attribute>
    //   <system kind="Ventilation|Drainage|Piping|Sprinkler|Water" id="1" index="0" type="SE_SYSTYPE_SUPPLY" pipetype="Heating"/>
    //   <ductserie name="Steel"><size name="250"/><size name="400x200"/></ductserie>
    //   <part name="p1"><attribute path="/part/position/wcs">0,0,0</attribute>...<connection to="p2"/><packagepart to="p3"/></part>
    // </project>
    public class MagiComUtils
    {
        public const string ProjectVariable = "BELVILIX_PROJECT";
        public const int ProductMissing = -1;
        public const int ProductListFull = -1070;
        private static readonly Regex ConnectedTo = new Regex(@"^/part/connection\[(\d+)\]/connectedto$", RegexOptions.IgnoreCase);
        private static readonly string[] ColorNames = { "byblock", "red", "yellow", "green", "cyan", "blue", "magenta", "white/black" };
        private static MagiComUtils instance;
        private readonly string projectFile;
        private readonly int version;
        private readonly int maxProducts;
        private readonly bool soundAttenuation;
        private readonly AirFlowUnit? airFlowUnit;
        private readonly Dictionary<string, string> projectAttributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<XElement> systems = new List<XElement>();
        private readonly List<MagiProjDuctSerie> ductSeries = new List<MagiProjDuctSerie>();
        private readonly Dictionary<string, Part> parts = new Dictionary<string, Part>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ProjectProduct> products = new List<ProjectProduct>();
        private readonly Dictionary<int, byte[]> binaryVariables = new Dictionary<int, byte[]>();

        public enum SystemTypeName
        {
            Ventilation,
            Drainage,
            Piping,
            Sprinkler,
            Water
        }

        private MagiComUtils()
        {
            string path = Environment.GetEnvironmentVariable(ProjectVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }
            XElement project = XDocument.Load(path).Root;
            projectFile = Path.GetFullPath(path);
            version = (int)project.Attribute("version");
            maxProducts = (int?)project.Attribute("maxproducts") ?? int.MaxValue;
            soundAttenuation = (bool?)project.Attribute("soundattenuation") ?? false;
            airFlowUnit = To<AirFlowUnit>((string)project.Attribute("airflowunit") ?? nameof(AirFlowUnit.LitersPerSecond));
            projectAttributes["/dwg/epjfilename"] = projectFile;
            ReadAttributes(project, projectAttributes);
            systems.AddRange(project.Elements("system"));
            ductSeries.AddRange(project.Elements("ductserie").Select(s => new MagiProjDuctSerie
            {
                Name = (string)s.Attribute("name"),
                Sizes = s.Elements("size").Select(size => new MagiProjDuctSize { Name = (string)size.Attribute("name") }).ToList()
            }));

            var handles = new Dictionary<string, string>();
            foreach (XElement element in project.Elements("part"))
            {
                var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                ReadAttributes(element, attributes);
                double[] position = Numbers(attributes, "/part/position/wcs") ?? new double[3], direction = Numbers(attributes, "/part/direction/wcs") ?? new double[] { 1, 0, 0 };
                string handle = NewPart(new Point3d(position[0], position[1], position[2]), new Vector3d(direction[0], direction[1], direction[2]), "0");
                ReadAttributes(element, parts[handle].Attributes);
                handles[(string)element.Attribute("name") ?? handle] = handle;
            }
            // A connection listed on one part joins both parts.
            foreach (XElement element in project.Elements("part").Where(e => e.Attribute("name") != null))
            {
                string handle = handles[(string)element.Attribute("name")];
                foreach (XElement connection in element.Elements("connection"))
                {
                    string other = connection.Attribute("to") == null ? string.Empty : handles[(string)connection.Attribute("to")];
                    parts[handle].Connections.Add(other);
                    if (other.Length > 0)
                    {
                        parts[other].Connections.Add(handle);
                    }
                }
                parts[handle].Package.AddRange(element.Elements("packagepart").Select(e => handles[(string)e.Attribute("to")]));
            }

            // The program's commands that the plug-ins run.
            AcApplication.Commands["-MAGIINSPROD"] = AcApplication.Commands["-MAGIINSTALLNEWPRODUCT"] = () => Command(InsertFromDatabase);
            AcApplication.Commands["FLOWDAMPERX"] = AcApplication.Commands["SILENCERX"] = AcApplication.Commands["MAGISILX"] = AcApplication.Commands["MAGIOTHX"] = () => Command(InsertFromProject);
            AcApplication.Commands["MAGIOUTX"] = AcApplication.Commands["MAGIDSUX"] = AcApplication.Commands["MAGIDEXX"] = AcApplication.Commands["MAGIDETX"] = () => Command(InsertTerminalDevice);
        }

        internal string ProductDatabase => projectFile == null ? null : Path.ChangeExtension(projectFile, ".qpd");

        private static Document Document => AcApplication.DocumentManager.MdiActiveDocument;

        public static MagiComUtils GetMagiComUtilsInstance()
        {
            return instance ?? (instance = new MagiComUtils());
        }

        public bool IsBelviLixLoaded(int requiredVersion = 0, bool orNewer = true)
        {
            return projectFile != null && (orNewer ? version >= requiredVersion : version == requiredVersion);
        }

        public PlatformSettings ReadPlatformSettings()
        {
            return new PlatformSettings { PlatformId = nameof(PluginPlatform.AutoCAD), BelviLixVersion = version, AirFlowUnit = airFlowUnit };
        }

        public List<BelviLixProjectSystem> GetSystems(SystemTypeName type)
        {
            Require();
            return systems.Where(s => string.Equals((string)s.Attribute("kind"), type.ToString(), StringComparison.OrdinalIgnoreCase)).Select(s => new BelviLixProjectSystem
            {
                ID = (string)s.Attribute("id"),
                Index = (int?)s.Attribute("index") ?? 0,
                SystemTypeID = To<MagiDefines.EWA_SystemType>((string)s.Attribute("type") ?? "0"),
                PipeSystemType = To<Utils.PipeSystemType>((string)s.Attribute("pipetype") ?? "0")
            }).ToList();
        }

        public List<MagiProjDuctSerie> GetDuctSeries()
        {
            Require();
            return ductSeries.ToList();
        }

        public bool BelviLixSupportsSoundAttenuationCalc()
        {
            return IsBelviLixLoaded() && soundAttenuation;
        }

        // The value at the attribute path. A missing one reads as an empty text, which converts to no number, point or enum value.
        // A handle that names no part (e.g. "") reads the project's attributes.
        public T GetPartAttribute<T>(string handle, string attributePath)
        {
            return To<T>(GetAttribute(handle, attributePath) ?? string.Empty);
        }

        public T GetPartAttribute<T>(string handle, string attributePath, T defaultValue)
        {
            string value = GetAttribute(handle, attributePath);
            return value == null ? defaultValue : To<T>(value);
        }

        // A path ending in /append adds the value to the list at the path before it; one ending in /binvar takes the binary variable of that slot.
        public void SetPartAttribute<T>(string handle, string attributePath, T value)
        {
            Part part = Get(handle);
            string path = attributePath, text = Text(value);
            if (path.EndsWith("/append", StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(0, path.Length - 7);
                text = part.Attributes.TryGetValue(path, out string list) && list.Length > 0 ? list + ";" + text : text;
            }
            else if (path.EndsWith("/binvar", StringComparison.OrdinalIgnoreCase))
            {
                part.Attributes[path.Substring(0, path.Length - 7) + "/data"] = Convert.ToBase64String(binaryVariables[Convert.ToInt32(value, CultureInfo.InvariantCulture)]);
            }
            part.Attributes[path] = text;
        }

        public void BinVariableSetData(int slot, byte[] data)
        {
            binaryVariables[slot] = (byte[])data.Clone();
        }

        public IEnumerable<string> FindParts(string partType, string className, Dictionary<string, string> parameters)
        {
            Require();
            return parts.Keys.Where(h => !Id(h).IsErased && Attribute(h, "/part/type/name") == partType && Attribute(h, "/part/class/name") == className
                && parameters.All(p => Attribute(h, p.Key) == p.Value)).ToList();
        }

        public bool IsPartOfType(string handle, uint partType)
        {
            return Attribute(handle, "/part/type/id") == partType.ToString(CultureInfo.InvariantCulture);
        }

        public bool IsPartOfType(string handle, string typeName)
        {
            return string.Equals(Attribute(handle, "/part/type/define"), typeName, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsPartOfManufacturer(string handle, string manufacturer)
        {
            return string.Equals(Attribute(handle, "/part/product/manufacturer"), manufacturer, StringComparison.OrdinalIgnoreCase);
        }

        public string GetPartHyperlink(string id)
        {
            return Attribute(id, "/part/product/hyperlink") ?? string.Empty;
        }

        public AcadHandlesList GetPackagePartList(string handle)
        {
            return new AcadHandlesList(Get(handle).Package);
        }

        public void SetPackagePartList(string handle, AcadHandlesList parts)
        {
            Get(handle).Package = new AcadHandlesList(parts);
        }

        public void CreateProductPackage(string mainHandle, AcadHandlesList parts, string selectMode, string visibility, string gripMode, string name)
        {
            Get(mainHandle).Package = new AcadHandlesList(parts.Where(h => !h.Equals(mainHandle, StringComparison.OrdinalIgnoreCase)).Distinct());
            Set(mainHandle, ("/part/package/options", string.Join(";", selectMode, visibility, gripMode, name)));
        }

        public List<string> GetAllConnectedParts(string handle, bool includePackageParts)
        {
            Part part = Get(handle);
            IEnumerable<string> owners = includePackageParts ? part.Package.Prepend(handle) : new[] { handle };
            return owners.Where(parts.ContainsKey).SelectMany(h => parts[h].Connections).Where(h => h.Length > 0).Distinct().ToList();
        }

        public void ErasePart(string handle)
        {
            Get(handle);
            parts.Remove(handle);
            foreach (Part part in parts.Values)
            {
                part.Connections = part.Connections.Select(c => c.Equals(handle, StringComparison.OrdinalIgnoreCase) ? string.Empty : c).ToList();
                part.Package.RemoveAll(h => h.Equals(handle, StringComparison.OrdinalIgnoreCase));
            }
            if (!Id(handle).IsErased)
            {
                Id(handle).GetObject(OpenMode.ForWrite).Erase();
            }
        }

        public void ErasePart(AcadHandlesList parts)
        {
            parts.ToList().ForEach(ErasePart);
        }

        public void MovePart(AcadHandlesList parts, Point3D fromPosition, Vector3D fromDirection, Vector3D fromNormal, Point3D toPosition, Vector3D toDirection, Vector3D toNormal)
        {
            Matrix3d transform = Matrix3d.AlignCoordinateSystem(
                P(fromPosition), V(fromDirection), V(Vector3D.CrossProduct(fromNormal, fromDirection)), V(fromNormal),
                P(toPosition), V(toDirection), V(Vector3D.CrossProduct(toNormal, toDirection)), V(toNormal));
            foreach (string handle in parts)
            {
                Get(handle);
                Entity(handle, OpenMode.ForWrite).TransformBy(transform);
            }
        }

        // A product joins the project when its database holds it; 0 = added.
        public int AddDeviceToBelviLixProject(string qpdFile, string className, string userCode, string familyId, string variantId)
        {
            return AddDevice(File.ReadAllBytes(qpdFile), className, userCode, familyId, variantId);
        }

        public int AddDeviceToBelviLixProject(MemoryStream qpdStream, string className, string userCode, string familyId, string variantId)
        {
            return AddDevice(qpdStream.ToArray(), className, userCode, familyId, variantId);
        }

        // The index of the variant among the variants of the project product, -1 when it has no such variant.
        public int FindVariantSizeIndexFromFamily(string className, string familyId, string variantId)
        {
            ProjectProduct product = Product(className, familyId) ?? throw new InvalidOperationException("The product " + familyId + " is not in the project.");
            return QPDManager.Variants(QPDManager.Load(product.Database), className, familyId).FindIndex(v => (string)v.Attribute("id") == variantId);
        }

        public string CreateAirTerminalDevice(string className, string userCode, string familyId, string variantId, MagiDefines.EWA_PartType typeDefine, string systemId,
            Point3D position, Vector3D direction, Vector3D normal, double airFlow, int angle, int grips)
        {
            string handle = CreateProductPart(className, familyId, variantId, userCode, P(position), V(direction));
            if (handle.Length > 0)
            {
                Set(handle, ("/part/type/id", (uint)typeDefine), ("/part/system/id", systemId), ("/part/qv_sizingflow/ls", airFlow), ("/part/normal/wcs", normal),
                    ("/part/angle", angle), ("/part/grips", grips));
            }
            return handle;
        }

        // The beam's air and pipe connections become parts of its package; a system id "-1" means none.
        public string CreateClimateBeam(string className, string userCode, string familyId, string variantId, string systemId, Point3D position, Vector3D direction,
            Vector3D normal, float airFlow, string coolingSystemId, double coolingPower, string heatingSystemId, double heatingPower)
        {
            string handle = CreateProductPart(className, familyId, variantId, userCode, P(position), V(direction));
            if (handle.Length > 0)
            {
                Set(handle, ("/part/system/id", systemId), ("/part/qv_sizingflow/ls", airFlow), ("/part/normal/wcs", normal));
                AddConnectionParts(handle, (systemId, "/part/qv_sizingflow/ls", airFlow), (coolingSystemId, "/part/p_cooling/w", coolingPower), (heatingSystemId, "/part/p_heating/w", heatingPower));
            }
            return handle;
        }

        public string CreateFanCoil(string className, string userCode, string familyId, string variantId, string systemId, Point3D position, Vector3D direction,
            Vector3D normal, string coolingSystemId, double coolingPower, string heatingSystemId, double heatingPower, float airFlow, string ventilationSystemId,
            params string[] options)
        {
            string handle = CreateProductPart(className, familyId, variantId, userCode, P(position), V(direction));
            if (handle.Length > 0)
            {
                Set(handle, ("/part/system/id", systemId), ("/part/qv_sizingflow/ls", airFlow), ("/part/normal/wcs", normal), ("/part/options", string.Join(";", options)));
                AddConnectionParts(handle, (ventilationSystemId, "/part/qv_sizingflow/ls", airFlow), (coolingSystemId, "/part/p_cooling/w", coolingPower), (heatingSystemId, "/part/p_heating/w", heatingPower));
            }
            return handle;
        }

        public string CreateCustomObjectWithCustomClass(string systemId, Point3D position, Vector3D direction, Vector3D normal, string layerName, string objectName,
            string className, string subClassName)
        {
            Require();
            return NewPart(P(position), V(direction), layerName, ("/part/system/id", systemId), ("/part/normal/wcs", normal), ("/part/type/name", objectName),
                ("/part/class/name", className), ("/part/subclass/name", subClassName));
        }

        public void SetGeometryForCustomObject_QModel(string handle, MemoryStream qmodel, string parameters)
        {
            Set(handle, ("/part/geometry/qmodel/data", Convert.ToBase64String(qmodel.ToArray())), ("/part/geometry/qmodel/parameters", parameters));
        }

        // 0 = set; -1 = no such part or an unknown colour.
        public int SetLineTypeDefinition(string handle, string layerName, string color, string lineType)
        {
            int colorIndex = Array.IndexOf(ColorNames, (color ?? string.Empty).ToLowerInvariant());
            if (!parts.ContainsKey(handle ?? string.Empty) || colorIndex < 0)
            {
                return -1;
            }
            Entity line = Entity(handle, OpenMode.ForWrite);
            line.Layer = layerName;
            line.Linetype = lineType;
            line.ColorIndex = colorIndex;
            return 0;
        }

        // One connection a stub; the new stub object stands at the first of them.
        public string CreateConnectionStub(string stubKind, string parentHandle, int systemId, int systemType, string userCode, double airFlow, double pressureDrop,
            double flowRef, double dpRef, double soundPower, List<double> soundPowerSpectrum, List<double> attenuation, IEnumerable<IBelviLixConnectionStub> stubs)
        {
            Get(parentHandle);
            List<IBelviLixConnectionStub> connections = stubs.ToList();
            var parent = (Line)Entity(parentHandle, OpenMode.ForRead);
            string handle = NewPart(connections.Count > 0 ? P(connections[0].Position) : parent.StartPoint,
                connections.Count > 0 ? V(connections[0].Direction) : parent.StartPoint.GetVectorTo(parent.EndPoint), "0",
                ("/part/type/name", stubKind), ("/part/parent", parentHandle), ("/part/system/id", systemId), ("/part/system/type/id", systemType),
                ("/part/usercode", userCode), ("/part/qv_sizingflow/ls", airFlow), ("/part/dptot_sizingflow/pa", pressureDrop), ("/part/dpcurve/flowref", flowRef),
                ("/part/dpcurve/dpref", dpRef), ("/part/soundpower", soundPower), ("/part/soundpower/spectrum", Join(soundPowerSpectrum)), ("/part/attenuation", Join(attenuation)));
            for (int i = 0; i < connections.Count; i++)
            {
                IBelviLixConnectionStub stub = connections[i];
                string prefix = "/part/connection[" + i + "]/";
                // A connection that stands on a duct is joined to it.
                string duct = DuctAt(P(stub.Position));
                parts[handle].Connections.Add(duct ?? string.Empty);
                if (duct != null)
                {
                    parts[duct].Connections.Add(handle);
                }
                Set(handle, (prefix + "id", stub.Id), (prefix + "position/wcs", stub.Position), (prefix + "direction/wcs", stub.Direction), (prefix + "normal/wcs", stub.Normal),
                    (prefix + "system/type/id", (int)stub.SysType), (prefix + "ductsize/shape/id", stub.ShapeID), (prefix + "ductsize/diameter", stub.Diameter),
                    (prefix + "ductsize/width", stub.Width), (prefix + "ductsize/height", stub.Height));
            }
            return handle;
        }

        public void LinkStubToProduct(string stubHandle, string familyId, string variantId, string linkType)
        {
            if (!products.Exists(p => p.FamilyId == familyId))
            {
                throw new InvalidOperationException("The product " + familyId + " is not in the project.");
            }
            Set(stubHandle, ("/part/link/type", linkType), ("/part/link/product", familyId), ("/part/link/variant", variantId));
        }

        private void Require()
        {
            if (projectFile == null)
            {
                throw new InvalidOperationException("BelviLix is not loaded: " + ProjectVariable + " names no project file.");
            }
        }

        private Part Get(string handle)
        {
            Require();
            return parts.TryGetValue(handle ?? string.Empty, out Part part) ? part : throw new ArgumentException("No part has the handle " + handle + ".");
        }

        private string Attribute(string handle, string path)
        {
            return parts.TryGetValue(handle ?? string.Empty, out Part part) && part.Attributes.TryGetValue(path, out string value) ? value : null;
        }

        // Connections, position and direction come from the part itself; other paths from its attributes, then from the project's.
        private string GetAttribute(string handle, string path)
        {
            Require();
            parts.TryGetValue(handle ?? string.Empty, out Part part);
            Match connection = ConnectedTo.Match(path);
            bool position = path.Equals("/part/position/wcs", StringComparison.OrdinalIgnoreCase);
            if (part == null || !(connection.Success || position || path.Equals("/part/direction/wcs", StringComparison.OrdinalIgnoreCase)
                || path.Equals("count(/part/connection)", StringComparison.OrdinalIgnoreCase)))
            {
                return part != null && part.Attributes.TryGetValue(path, out string value) ? value : projectAttributes.TryGetValue(path, out value) ? value : null;
            }
            if (connection.Success)
            {
                int index = int.Parse(connection.Groups[1].Value, CultureInfo.InvariantCulture);
                return index < part.Connections.Count ? part.Connections[index] : null;
            }
            if (!path.StartsWith("/", StringComparison.Ordinal))
            {
                return part.Connections.Count.ToString(CultureInfo.InvariantCulture);
            }
            var line = (Line)Entity(handle, OpenMode.ForRead);
            Vector3d v = position ? line.StartPoint - Point3d.Origin : line.StartPoint.GetVectorTo(line.EndPoint).GetNormal();
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", v.X, v.Y, v.Z);
        }

        private int AddDevice(byte[] database, string className, string userCode, string familyId, string variantId)
        {
            Require();
            if (QPDManager.FindRecord(QPDManager.Load(database), className, familyId) == null)
            {
                return ProductMissing;
            }
            products.RemoveAll(p => p.FamilyId == familyId && string.Equals(p.ClassName, className, StringComparison.OrdinalIgnoreCase));
            if (products.Count >= maxProducts)
            {
                return ProductListFull;
            }
            products.Add(new ProjectProduct { Database = database, ClassName = className, UserCode = userCode, FamilyId = familyId, VariantId = variantId });
            return 0;
        }

        private ProjectProduct Product(string className, string familyId)
        {
            return products.LastOrDefault(p => p.FamilyId == familyId && string.Equals(p.ClassName, className, StringComparison.OrdinalIgnoreCase));
        }

        // A part of a product of the project, with the data of its database records; "" when the project lacks the product.
        private string CreateProductPart(string className, string familyId, string variantId, string userCode, Point3d position, Vector3d direction)
        {
            Require();
            ProjectProduct product = Product(className, familyId);
            if (product == null)
            {
                return string.Empty;
            }
            XDocument database = QPDManager.Load(product.Database);
            XElement device = QPDManager.FindRecord(database, className, familyId);
            List<XElement> variants = QPDManager.Variants(database, className, familyId);
            XElement variant = variants.FirstOrDefault(v => (string)v.Attribute("id") == (variantId ?? product.VariantId))
                ?? variants.FirstOrDefault(v => QPDManager.Value(v, "selected") == "1") ?? variants.FirstOrDefault();
            return NewPart(position, direction, "0", ("/part/qpdclass/name", className), ("/part/serie/id", familyId),
                ("/part/type/id", (uint)MagiDefines.GetTypeDefineByQPDClassName(className)), ("/part/product/productcode", QPDManager.Value(device, "productcode")),
                ("/part/product/manufacturer", QPDManager.Value(device, "manufacturer")), ("/part/usercode", userCode ?? product.UserCode ?? QPDManager.Value(variant, "usercode")),
                ("/part/productkey", (string)variant?.Attribute("id")), ("/part/productcode", QPDManager.Value(variant, "productcode")),
                ("/part/geometry/qmodel/parameters", QPDManager.Value(variant, "1507")), ("/part/qv_sizingflow/ls", 0), ("/part/dptot_sizingflow/pa", 0),
                ("/part/product/hyperlink", QPDManager.Value(device, "hyperlink")), ("/part/soundpower", QPDManager.Value(variant, "soundpower")));
        }

        private void AddConnectionParts(string handle, params (string systemId, string path, double value)[] connections)
        {
            var line = (Line)Entity(handle, OpenMode.ForRead);
            foreach (var c in connections.Where(c => !string.IsNullOrEmpty(c.systemId) && c.systemId != "-1"))
            {
                parts[handle].Package.Add(NewPart(line.StartPoint, line.StartPoint.GetVectorTo(line.EndPoint), "0", ("/part/system/id", c.systemId), (c.path, c.value),
                    ("/part/dptot_sizingflow/pa", 0)));
            }
        }

        private string NewPart(Point3d position, Vector3d direction, string layer, params (string path, object value)[] values)
        {
            var line = new Line(position, position + direction) { Layer = layer };
            ((BlockTableRecord)Document.Database.CurrentSpaceId.GetObject(OpenMode.ForWrite)).AppendEntity(line);
            string handle = line.Handle.ToString();
            parts[handle] = new Part();
            Set(handle, values);
            return handle;
        }

        private void Set(string handle, params (string path, object value)[] values)
        {
            Part part = Get(handle);
            foreach (var v in values.Where(v => v.value != null))
            {
                part.Attributes[v.path] = Text(v.value);
            }
        }

        // The duct whose line the point lies on, or null.
        private string DuctAt(Point3d point)
        {
            return parts.Keys.FirstOrDefault(h => IsPartOfType(h, "EWAPART_DUCT") && IsOnLine(h, point));
        }

        // Whether the point lies on the part's line.
        private static bool IsOnLine(string handle, Point3d point)
        {
            var line = (Line)Entity(handle, OpenMode.ForRead);
            return line.StartPoint.DistanceTo(point) + point.DistanceTo(line.EndPoint) - line.StartPoint.DistanceTo(line.EndPoint) < 1e-6;
        }

        private static ObjectId Id(string handle)
        {
            return Document.Database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
        }

        private static Entity Entity(string handle, OpenMode mode)
        {
            return (Entity)Id(handle).GetObject(mode);
        }

        // Adds the product named on the command line into the project, then places it at the insertion point.
        // A product placed on a duct takes the duct's system and sizing airflow and is joined to it.
        private void InsertFromDatabase()
        {
            string file = Ask("\nProduct database: "), className = Ask("\nProduct class: "), id = Ask("\nProduct id: ");
            PromptPointResult point = Document.Editor.GetPoint("\nInsertion point: ");
            if (point.Status != PromptStatus.OK)
            {
                throw new OperationCanceledException();
            }
            byte[] database = File.ReadAllBytes(file);
            // The id names the product or one of its variants.
            XElement record = QPDManager.FindRecord(QPDManager.Load(database), className, id, true);
            string familyId = (string)record?.Attribute("device") ?? id, variantId = record?.Attribute("device") == null ? null : id;
            int result = AddDevice(database, className, null, familyId, variantId);
            if (result != 0)
            {
                throw new InvalidOperationException(result == ProductListFull ? "The project product list is full." : "The database has no product " + id + ".");
            }
            string duct = DuctAt(point.Value);
            string handle = CreateProductPart(className, familyId, variantId, null, point.Value, Vector3d.XAxis);
            if (duct != null)
            {
                Set(handle, ("/part/system/id", Attribute(duct, "/part/system/id")), ("/part/qv_sizingflow/ls", Attribute(duct, "/part/qv_sizingflow/ls")));
                parts[handle].Connections.Add(duct);
                parts[duct].Connections.Add(handle);
            }
        }

        private void InsertFromProject()
        {
            string familyId = Ask("\nProduct id: "), userCode = Ask("\nUser code: ");
            ProjectProduct product = products.LastOrDefault(p => p.FamilyId == familyId) ?? throw new InvalidOperationException("The project has no product " + familyId + ".");
            CreateProductPart(product.ClassName, familyId, product.VariantId, userCode, Point3d.Origin, Vector3d.XAxis);
        }

        // A terminal device of the project: the size index names its variant, the airflow is its sizing airflow.
        // The installation mode, the 0 and the collar length shape the program's geometry, which a part here (a line) does not have.
        private void InsertTerminalDevice()
        {
            string familyId = Ask("\nProduct id: "), userCode = Ask("\nUser code: "), sizeIndex = Ask("\nSize index: ");
            Ask("\nInstallation mode: ");
            Ask("\nOption: ");
            double airFlow = double.Parse(Ask("\nAirflow: "), CultureInfo.InvariantCulture);
            Ask("\nCollar length: ");
            ProjectProduct product = products.LastOrDefault(p => p.FamilyId == familyId) ?? throw new InvalidOperationException("The project has no product " + familyId + ".");
            XElement variant = QPDManager.Variants(QPDManager.Load(product.Database), product.ClassName, familyId).ElementAtOrDefault(int.Parse(sizeIndex, CultureInfo.InvariantCulture));
            string handle = CreateProductPart(product.ClassName, familyId, (string)variant?.Attribute("id"), userCode, Point3d.Origin, Vector3d.XAxis);
            Set(handle, ("/part/qv_sizingflow/ls", airFlow));
        }

        private static void Command(Action command)
        {
            try
            {
                command();
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                Document.Editor.WriteMessage("\n" + e.Message);
            }
            catch (OperationCanceledException)
            {
            }
        }

        private static string Ask(string prompt)
        {
            PromptResult result = Document.Editor.GetString(new PromptStringOptions(prompt) { AllowSpaces = true });
            return result.Status == PromptStatus.OK ? result.StringResult : throw new OperationCanceledException();
        }

        private static void ReadAttributes(XElement element, Dictionary<string, string> attributes)
        {
            foreach (XElement attribute in element.Elements("attribute"))
            {
                attributes[(string)attribute.Attribute("path")] = attribute.Value;
            }
        }

        private static double[] Numbers(Dictionary<string, string> attributes, string path)
        {
            return attributes.TryGetValue(path, out string text) ? text.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray() : null;
        }

        private static string Join(List<double> values)
        {
            return values == null ? null : string.Join(";", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));
        }

        private static string Text(object value)
        {
            return value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString();
        }

        // Media3D points and vectors ("x,y,z") are parsed by name, so the other conversions run where WPF is missing.
        private static T To<T>(string text)
        {
            Type type = typeof(T);
            return (T)(type == typeof(string) ? text : type.IsEnum ? Enum.Parse(type, text, true)
                : type.Namespace == "System.Windows.Media.Media3D" ? type.GetMethod("Parse", new[] { typeof(string) }).Invoke(null, new object[] { text })
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
        }

        private static Point3d P(Point3D p)
        {
            return new Point3d(p.X, p.Y, p.Z);
        }

        private static Vector3d V(Vector3D v)
        {
            return new Vector3d(v.X, v.Y, v.Z).GetNormal();
        }

        private class Part
        {
            public readonly Dictionary<string, string> Attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public List<string> Connections = new List<string>();
            public AcadHandlesList Package = new AcadHandlesList();
        }

        private class ProjectProduct
        {
            public byte[] Database;
            public string ClassName;
            public string UserCode;
            public string FamilyId;
            public string VariantId;
        }
    }
}
