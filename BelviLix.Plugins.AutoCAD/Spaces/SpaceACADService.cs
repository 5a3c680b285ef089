/*
 * Implements the space service for AutoCAD on MagiCOM part attributes. Rooms are picked or drawn,
 * filtered by shape and given a height. Products are found by scanning every drawing object and
 * keeping those whose position lies within a room's outline and height. Air devices also get an
 * airflow, which is read through the ventilation service for devices not yet sized. Outlines are
 * written and read in the same invariant "x,y,z;..." form, so NewRectangleRoom and Outline must
 * stay in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using Autodesk.AutoCAD.EditorInput;
using BelviLix.Plugins.AutoCAD.Properties;
using BelviLix.Plugins.AutoCAD.Utils;
using BelviLix.Plugins.AutoCAD.Ventilation;
using BelviLix.Plugins.MagiCOM;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.Spaces;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.Services;
using BelviLix.Plugins.Ventilation;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BelviLix.Plugins.AutoCAD.Spaces
{
    /// <summary>
    /// A room is a BelviLix space part: its outline attribute lists the corners "x,y,z;x,y,z;...",
    /// its height attribute the room height (0 = any).
    /// </summary>
    public class SpaceACADService : SpaceService
    {
        private const string OutlinePath = "/part/space/outline";
        private const string HeightPath = "/part/space/height";
        /// <summary>
        /// Parts of these types are reported as AirDeviceInstance with an airflow.
        /// </summary>
        private static readonly MagiDefines.EWA_PartType[] AirDeviceTypes =
        {
            MagiDefines.EWA_PartType.eSupplyDevicePart, MagiDefines.EWA_PartType.eExtractDevicePart,
            MagiDefines.EWA_PartType.eExhaustDevicePart, MagiDefines.EWA_PartType.eOutdoorDevicePart
        };
        private readonly MagiComUtils magiCom = MagiComUtils.GetMagiComUtilsInstance();
        /// <summary>
        /// Used only to read the active variant when a device has no sizing airflow.
        /// </summary>
        private readonly VentilationACADService ventilationService;

        public SpaceACADService(VentilationACADService ventilationService)
        {
            this.ventilationService = ventilationService;
        }

        /// <summary>
        /// A rectangle selection makes a new room from two corners, the other kinds pick room
        /// borders; a height above 0 becomes the rooms' height. Rooms of a shape not allowed are
        /// left out, with a message when asked for. Null when the user cancels.
        /// </summary>
        public override List<string> SelectRooms(RoomSelectionType selType, double roomHeight, bool singleOnly,
            SupportedRoomShapes allowedRoomShapes, bool showErrorMessageForDisallowedShapes)
        {
            // Picked objects without an outline are not rooms and are dropped.
            List<string> rooms = selType == RoomSelectionType.TagTypeRectangle ? NewRectangleRoom()
                : ACADUtils.SelectObjects(Resources.RoomBorderSelectionText, out _, singleOnly)
                    .Where(h => Outline(h).Count > 0).ToList();
            // A cancel leaves rooms null, so allowed is null too, the count test below is false
            // and null is returned.
            List<string> allowed = rooms?.Where(h => allowedRoomShapes == SupportedRoomShapes.AllShapes
                || IsRectangle(Outline(h))).ToList();
            if (allowed?.Count < rooms?.Count && showErrorMessageForDisallowedShapes)
            {
                MessageBox.Show(Resources.InvalidRoomShapeText, CustomerData.CustomerSpecificData?.ApplicationName);
            }
            // The height is written only onto the rooms that passed the shape test.
            if (roomHeight > 0 && allowed != null)
            {
                foreach (string room in allowed)
                {
                    magiCom.SetPartAttribute(room, HeightPath, roomHeight);
                }
            }
            return allowed;
        }

        /// <summary>
        /// The product parts standing in the rooms; air devices with their airflow, which falls back
        /// to the plug-in data's airflow before sizing.
        /// </summary>
        public override List<ProductInstance> GetRoomProducts(List<string> roomIds)
        {
            var products = new List<ProductInstance>();
            foreach (string handle in ACADUtils.GetAllObjectHandles())
            {
                // Local helper bound to the current handle, which returns an empty string for a
                // missing attribute.
                string Attribute(string path)
                {
                    return magiCom.GetPartAttribute(handle, path, string.Empty);
                }

                string productClass = Attribute("/part/qpdclass/name");
                // The position is read only for parts that have a product class.
                Point3D position = productClass.Length > 0 ? ACADUtils.GetPosition(handle) : new Point3D();
                // Objects without a class, or outside every given room, are skipped, and each room
                // check reads that room's outline again.
                if (productClass.Length == 0 || !roomIds.Any(room => Contains(room, position)))
                {
                    continue;
                }
                ProductInstance product = AirDeviceTypes.Contains(MagiDefines.GetTypeDefineByQPDClassName(productClass))
                    ? new AirDeviceInstance { AirFlow = AirFlow(handle) } : new ProductInstance();
                product.Id = handle;
                product.FamilyId = Attribute("/part/serie/id");
                product.VariantId = Attribute("/part/productkey");
                product.UserCode = Attribute("/part/usercode");
                product.SystemId = Attribute("/part/system/id");
                product.Position = position;
                // Everything found is reported as existing.
                product.Operation = ProductInstance.OperationType.EXISTING;
                products.Add(product);
            }
            return products;
        }

        public override double GetSoundPowerLevel(string productId)
        {
            return magiCom.GetPartAttribute(productId, "/part/soundpower", 0d);
        }

        /// <summary>
        /// The drawing's BelviLix project names the linked room selection tool project.
        /// </summary>
        public override string GetProjectLink()
        {
            try
            {
                // An empty handle reads the project-level attribute, and both an empty value and
                // an InvalidOperationException give null.
                string projectId = magiCom.GetPartAttribute(string.Empty, "/project/spaces/projectid", string.Empty);
                return projectId.Length > 0 ? projectId : null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private List<string> NewRectangleRoom()
        {
            Editor editor = AcApp.DocumentManager.MdiActiveDocument.Editor;
            PromptPointResult first = editor.GetPoint("\n" + Resources.FirstCornerSelectText + " ");
            // The second prompt runs only after a first point; otherwise the first result's status
            // carries over and a cancel returns null.
            PromptPointResult second = first.Status == PromptStatus.OK
                ? editor.GetCorner("\n" + Resources.SecondCornerSelectText + " ", first.Value) : first;
            if (second.Status != PromptStatus.OK)
            {
                return null;
            }
            double x1 = first.Value.X, y1 = first.Value.Y, x2 = second.Value.X, y2 = second.Value.Y, z = first.Value.Z;
            // The corners go round in order from the first point, all at its elevation, and are
            // then moved from UCS to world coordinates.
            List<Point3D> outline = new[]
            {
                new Point3D(x1, y1, z), new Point3D(x2, y1, z), new Point3D(x2, y2, z), new Point3D(x1, y2, z)
            }.Select(p => p.TransformByUCSNoInverse()).ToList();
            string handle = magiCom.CreateCustomObjectWithCustomClass(string.Empty, outline[0],
                new Vector3D(1, 0, 0).TransformByUCS(), new Vector3D(0, 0, 1).TransformByUCS(),
                Resources.BelviLixSystem, "Space", "MAGISpace", "Room");
            // With the world UCS, corners (0,0,0) and (4,3) are stored as
            // "0,0,0;4,0,0;4,3,0;0,3,0", which Outline parses back.
            magiCom.SetPartAttribute(handle, OutlinePath,
                string.Join(";", outline.Select(p => p.ToString(CultureInfo.InvariantCulture))));
            return new List<string> { handle };
        }

        private List<Point3D> Outline(string handle)
        {
            return magiCom.GetPartAttribute(handle, OutlinePath, string.Empty)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(Point3D.Parse).ToList();
        }

        private static bool IsRectangle(List<Point3D> p)
        {
            // Needs exactly four corners, with each edge of non-zero length and at a right angle
            // to the next within a tolerance scaled by the edge lengths. For
            // (0,0),(4,0),(4,3),(0,3) every dot product is 0.
            return p.Count == 4 && Enumerable.Range(0, 4).All(i =>
            {
                Vector3D a = p[(i + 1) % 4] - p[i], b = p[(i + 2) % 4] - p[(i + 1) % 4];
                return a.Length > 0 && Math.Abs(Vector3D.DotProduct(a, b)) < 1e-6 * a.Length * b.Length;
            });
        }

        /// <summary>
        /// Inside the outline seen from above (ray casting), and between the floor and the room height.
        /// </summary>
        private bool Contains(string room, Point3D point)
        {
            List<Point3D> p = Outline(room);
            double floor = p.Min(c => c.Z), height = magiCom.GetPartAttribute(room, HeightPath, 0d);
            bool inside = false;
            // j trails i by one corner, so each pass tests the edge from p[j] to p[i]. Every edge
            // that a ray running right from the point crosses flips inside.
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
            {
                inside ^= (p[i].Y > point.Y) != (p[j].Y > point.Y)
                    && point.X < (p[j].X - p[i].X) * (point.Y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X;
            }
            // The floor is the lowest corner's z, and a height of 0 or less sets no upper limit.
            return inside && point.Z >= floor && (height <= 0 || point.Z <= floor + height);
        }

        private double AirFlow(string handle)
        {
            // A sizing airflow above 0 is used as it is.
            double airFlow = magiCom.GetPartAttribute(handle, "/part/qv_sizingflow/ls", 0d);
            CustomerData names = CustomerData.CustomerSpecificData;
            // Otherwise the plug-in product data in the object's XRecord is deserialised and the
            // active variant's airflow is used. When there is no data or no variant, the attribute
            // value is returned.
            AirDevice device = airFlow > 0 || names == null ? null : Plugins.Utils.DeserializeToProduct(
                XDataUtils.GetXrecord(handle, names.XRecordApplicationName, names.XRecordVariableName) ?? string.Empty);
            return device == null ? airFlow
                : ventilationService.GetActiveVariant(ref device, handle)?.AirFlow ?? airFlow;
        }
    }
}
