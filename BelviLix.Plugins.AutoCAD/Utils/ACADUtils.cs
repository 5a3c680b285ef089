using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using BelviLix.Plugins.MagiCOM;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BelviLix.Plugins.AutoCAD.Utils
{
    public enum SelectObjectsRetVal
    {
        Ok = 0,
        FoundRequestedObjects = 0,
        Cancel = 1,
        CloseRequest = 1,
        NothingSelected = 2
    }

    /// <summary>
    /// Drawing objects are named by their handles (hex strings); points and vectors go between
    /// AutoCAD's and WPF's types.
    /// </summary>
    public static class ACADUtils
    {
        private static Matrix3d? savedUcs;

        private static Document Document
        {
            get
            {
                return AcApp.DocumentManager.MdiActiveDocument;
            }
        }

        public static double GetCeltScale()
        {
            return Convert.ToDouble(AcApp.GetSystemVariable("CELTSCALE"));
        }

        /// <summary>
        /// The document is locked while the drawing's variable is set.
        /// </summary>
        public static void SetCeltScale(double scale)
        {
            using (Document.LockDocument())
            {
                AcApp.SetSystemVariable("CELTSCALE", scale);
            }
        }

        public static void WriteMessage(string message)
        {
            Document.Editor.WriteMessage("\n" + message);
        }

        public static Point3D AcadPointToDotNetPoint(Point3d p)
        {
            return new Point3D(p.X, p.Y, p.Z);
        }

        public static Vector3D AcadVectorToDotNetVector(Vector3d v)
        {
            return new Vector3D(v.X, v.Y, v.Z);
        }

        public static Point3D MovePointByVector(Point3D p, Vector3D v)
        {
            return p + v;
        }

        /// <summary>
        /// Turns the vector about the Z axis, counterclockwise for positive degrees.
        /// </summary>
        public static Vector3D RotateVector(Vector3D v, double degrees)
        {
            double a = degrees * Math.PI / 180;
            return new Vector3D(v.X * Math.Cos(a) - v.Y * Math.Sin(a), v.X * Math.Sin(a) + v.Y * Math.Cos(a), v.Z);
        }

        /// <summary>
        /// A point given in the current UCS, in world coordinates.
        /// </summary>
        public static Point3D TransformByUCSNoInverse(this Point3D p)
        {
            return AcadPointToDotNetPoint(new Point3d(p.X, p.Y, p.Z)
                .TransformBy(Document.Editor.CurrentUserCoordinateSystem));
        }

        /// <summary>
        /// A vector given in the current UCS, turned into world coordinates.
        /// </summary>
        public static Vector3D TransformByUCS(this Vector3D v)
        {
            return AcadVectorToDotNetVector(new Vector3d(v.X, v.Y, v.Z)
                .TransformBy(Document.Editor.CurrentUserCoordinateSystem));
        }

        /// <summary>
        /// Sets the world UCS; RestoreCurrentCoordinateSystem puts back the UCS that was current
        /// before. The document is locked while the UCS is set.
        /// </summary>
        public static void UseWorldCoordinateSystem()
        {
            savedUcs = savedUcs ?? Document.Editor.CurrentUserCoordinateSystem;
            using (Document.LockDocument())
            {
                Document.Editor.CurrentUserCoordinateSystem = Matrix3d.Identity;
            }
        }

        /// <summary>
        /// The document is locked while the UCS is set.
        /// </summary>
        public static void RestoreCurrentCoordinateSystem()
        {
            if (savedUcs.HasValue)
            {
                using (Document.LockDocument())
                {
                    Document.Editor.CurrentUserCoordinateSystem = savedUcs.Value;
                }
                savedUcs = null;
            }
        }

        /// <summary>
        /// Handles of the objects of the current space, oldest first.
        /// </summary>
        public static List<string> GetAllObjectHandles()
        {
            return Transact(t => Space(t, OpenMode.ForRead).Cast<ObjectId>()
                .Select(id => id.Handle.ToString()).ToList());
        }

        public static ObjectId GetLastObjectId()
        {
            return Transact(t => Space(t, OpenMode.ForRead).Cast<ObjectId>().LastOrDefault());
        }

        /// <summary>
        /// The objects made after the given one (handles grow with each new object), oldest first.
        /// </summary>
        public static List<string> GetInstalledObjectHandles(ObjectId after)
        {
            return GetAllObjectHandles()
                .Where(h => after.IsNull || Convert.ToInt64(h, 16) > after.Handle.Value).ToList();
        }

        public static bool DeleteObject(string handle)
        {
            try
            {
                return Transact(t =>
                {
                    t.GetObject(Id(handle), OpenMode.ForWrite).Erase();
                    return true;
                });
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool RemoveObject(string handle)
        {
            return DeleteObject(handle);
        }

        /// <summary>
        /// Where the object stands: a block's insertion point; any other object is a BelviLix part,
        /// whose position BelviLix gives.
        /// </summary>
        public static Point3D GetPosition(string handle)
        {
            Point3d? blockPosition = Transact(t =>
                (t.GetObject(Id(handle), OpenMode.ForRead) as BlockReference)?.Position);
            if (blockPosition.HasValue)
            {
                return AcadPointToDotNetPoint(blockPosition.Value);
            }
            return MagiComUtils.GetMagiComUtilsInstance().GetPartAttribute<Point3D>(handle, "/part/position/wcs");
        }

        /// <summary>
        /// True when exactly one object is selected already.
        /// </summary>
        public static bool SingleObjectSelected(out string handle)
        {
            PromptSelectionResult implied = Document.Editor.SelectImplied();
            bool single = implied.Status == PromptStatus.OK && implied.Value.Count == 1;
            handle = single ? implied.Value[0].ObjectId.Handle.ToString() : string.Empty;
            return single;
        }

        /// <summary>
        /// Ok with the picked objects (only the first with singleObject), Cancel when the user
        /// cancels, NothingSelected for an empty pick.
        /// </summary>
        public static AcadHandlesList SelectObjects(string prompt, out SelectObjectsRetVal retVal, bool singleObject)
        {
            PromptSelectionResult result = Document.Editor.GetSelection(new PromptSelectionOptions
            {
                MessageForAdding = "\n" + prompt + " ",
                SingleOnly = singleObject
            });
            retVal = result.Status == PromptStatus.OK ? SelectObjectsRetVal.Ok
                : result.Status == PromptStatus.Cancel ? SelectObjectsRetVal.Cancel
                : SelectObjectsRetVal.NothingSelected;
            return new AcadHandlesList(result.Value?.GetObjectIds().Select(id => id.Handle.ToString())
                ?? Enumerable.Empty<string>());
        }

        /// <summary>
        /// A text in the current space; the colour is an RGB value 0xRRGGBB. The layer is made when
        /// the drawing lacks it; a text style that the drawing lacks leaves the drawing's default
        /// style. Returns the text's handle.
        /// </summary>
        public static string CreateMultilineText(string text, Point3D position, Vector3D direction, double width,
            string layer, string textStyle, double height, int color)
        {
            return Transact(t =>
            {
                var layers = (LayerTable)t.GetObject(Document.Database.LayerTableId, OpenMode.ForRead);
                if (!layers.Has(layer))
                {
                    layers.UpgradeOpen();
                    var layerRecord = new LayerTableRecord { Name = layer };
                    layers.Add(layerRecord);
                    t.AddNewlyCreatedDBObject(layerRecord, true);
                }
                var mText = new MText
                {
                    Contents = text,
                    Location = new Point3d(position.X, position.Y, position.Z),
                    Direction = new Vector3d(direction.X, direction.Y, direction.Z),
                    Width = width,
                    Layer = layer,
                    TextHeight = height,
                    Color = Color.FromRgb((byte)(color >> 16), (byte)(color >> 8), (byte)color)
                };
                var styles = (TextStyleTable)t.GetObject(Document.Database.TextStyleTableId, OpenMode.ForRead);
                if (styles.Has(textStyle))
                {
                    mText.TextStyleId = styles[textStyle];
                }
                Space(t, OpenMode.ForWrite).AppendEntity(mText);
                t.AddNewlyCreatedDBObject(mText, true);
                return mText.Handle.ToString();
            });
        }

        internal static ObjectId Id(string handle)
        {
            return Document.Database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
        }

        internal static BlockTableRecord Space(Transaction t, OpenMode mode)
        {
            return (BlockTableRecord)t.GetObject(Document.Database.CurrentSpaceId, mode);
        }

        /// <summary>
        /// Runs the work in a transaction that is committed when the work ends without an exception.
        /// The document is locked meanwhile, as commands registered with CommandFlags.Session run
        /// without a lock and AutoCAD refuses their writes.
        /// </summary>
        internal static T Transact<T>(Func<Transaction, T> work)
        {
            using (Document.LockDocument())
            {
                using (Transaction t = Document.TransactionManager.StartTransaction())
                {
                    T result = work(t);
                    t.Commit();
                    return result;
                }
            }
        }
    }
}
