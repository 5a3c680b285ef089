// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices, .Colors, .GraphicsInterface): the drawing as objects in memory, keyed by handle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite
    }

    public enum DxfCode
    {
        Text = 1
    }

    public struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId
    {
        private readonly long handle;

        internal ObjectId(Database database, long handle)
        {
            Database = database;
            this.handle = handle;
        }

        public static ObjectId Null => default(ObjectId);
        public Database Database { get; }
        public Handle Handle => new Handle(handle);
        public bool IsNull => Database == null;
        public bool IsErased => Database?.Find(handle)?.IsErased == true;
        /// <summary>
        /// With no transaction started, this stub still returns the object without recording a
        /// write, whereas AutoCAD throws for want of an active transaction.
        /// </summary>
        public DBObject GetObject(OpenMode mode) => Transaction.Open(this, mode, Database?.TransactionManager.TopTransaction);
        public override bool Equals(object o) => o is ObjectId id && id.Database == Database && id.handle == handle;
        public override int GetHashCode() => handle.GetHashCode();
        public override string ToString() => "(" + Handle + ")";
    }

    public class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        private long lastHandle = 0x1F;

        /// <summary>
        /// Both arguments are ignored in this stub: every database gets a block table holding only
        /// model space, layer 0 and the text style Standard, whereas AutoCAD builds its full
        /// default drawing only when buildDefaultDrawing is true.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            var blockTable = new BlockTable();
            BlockTableId = AddObject(blockTable);
            CurrentSpaceId = blockTable.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            var layerTable = new LayerTable();
            LayerTableId = AddObject(layerTable);
            layerTable.Add(new LayerTableRecord { Name = "0" });
            var textStyleTable = new TextStyleTable();
            TextStyleTableId = AddObject(textStyleTable);
            textStyleTable.Add(new TextStyleTableRecord { Name = "Standard" });
        }

        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId CurrentSpaceId { get; }
        public TransactionManager TransactionManager { get; } = new TransactionManager();
        internal BlockTableRecord CurrentSpace => (BlockTableRecord)Find(CurrentSpaceId.Handle.Value);

        internal DBObject Find(long handle) => objects.TryGetValue(handle, out DBObject o) ? o : null;

        internal ObjectId AddObject(DBObject o)
        {
            o.ObjectId = new ObjectId(this, ++lastHandle);
            objects[lastHandle] = o;
            TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(o, true);
            return o.ObjectId;
        }

        /// <summary>
        /// createIfNotFound and identifier are ignored in this stub, and an unknown handle always
        /// throws.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier) =>
            Find(objHandle.Value) != null ? new ObjectId(this, objHandle.Value) : throw new AcException("Unknown handle " + objHandle);

        // Copies the model space of the source into the block of that name, which is made or emptied first.
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            var blockTable = (BlockTable)Find(BlockTableId.Handle.Value);
            var block = blockTable.Has(blockName) ? (BlockTableRecord)Find(blockTable[blockName].Handle.Value) : null;
            if (block == null)
            {
                block = new BlockTableRecord { Name = blockName };
                blockTable.Add(block);
            }
            block.Clear();
            foreach (ObjectId id in dataBase.CurrentSpace)
            {
                block.AppendEntity((Entity)dataBase.Find(id.Handle.Value).CloneObject());
            }
            return block.ObjectId;
        }

        // Reads the LINE and 3DFACE entities of an ASCII DXF file into model space.
        public void DxfIn(string fileName, string logFilename)
        {
            string[] lines = File.ReadAllLines(fileName);
            var values = new Dictionary<int, string>();
            string type = null, section = null;
            double D(int code) => values.TryGetValue(code, out string s) ? double.Parse(s, CultureInfo.InvariantCulture) : 0;
            Point3d P(int code) => new Point3d(D(code), D(code + 10), D(code + 20));
            for (int i = 0; i <= lines.Length; i += 2)
            {
                int code = i + 1 < lines.Length ? int.Parse(lines[i].Trim()) : 0;
                if (code != 0)
                {
                    values[code] = lines[i + 1].Trim();
                    continue;
                }
                Entity e = section != "ENTITIES" ? null : type == "LINE" ? new Line(P(10), P(11))
                    : type == "3DFACE" ? new Face(P(10), P(11), P(12), P(13), true, true, true, true) : null;
                if (e != null)
                {
                    e.Layer = values.TryGetValue(8, out string layer) ? layer : "0";
                    e.ColorIndex = values.ContainsKey(62) ? (int)D(62) : 256;
                    CurrentSpace.AppendEntity(e);
                }
                if (type == "SECTION")
                {
                    section = values.TryGetValue(2, out string name) ? name : null;
                }
                type = i + 1 < lines.Length ? lines[i + 1].Trim() : null;
                values.Clear();
            }
        }

        /// <summary>
        /// Empty in this stub, whereas AutoCAD frees the database it disposes.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public abstract class HostApplicationServices
    {
        public static Database WorkingDatabase => ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
    }

    public class TransactionManager
    {
        private readonly List<Transaction> active = new List<Transaction>();

        public Transaction TopTransaction => active.LastOrDefault();

        public Transaction StartTransaction()
        {
            var t = new Transaction(this);
            active.Add(t);
            return t;
        }

        internal void End(Transaction t) => active.Remove(t);
    }

    // Objects opened for write are copied field by field; Abort puts the copies back and erases the objects made since.
    public class Transaction : IDisposable
    {
        private readonly TransactionManager manager;
        private readonly Dictionary<DBObject, object[]> saved = new Dictionary<DBObject, object[]>();
        private readonly List<DBObject> created = new List<DBObject>();
        private bool ended;

        internal Transaction(TransactionManager manager)
        {
            this.manager = manager;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode) => Open(id, mode, this);

        internal static DBObject Open(ObjectId id, OpenMode mode, Transaction t)
        {
            DBObject o = id.Database?.Find(id.Handle.Value) ?? throw new AcException("Null or unknown object id " + id);
            if (o.IsErased)
            {
                throw new AcException("Object " + id + " was erased");
            }
            if (mode == OpenMode.ForWrite)
            {
                t?.Track(o);
            }
            return o;
        }

        internal void Track(DBObject o)
        {
            if (!saved.ContainsKey(o) && !created.Contains(o))
            {
                saved[o] = Fields(o).Select(f => Copy(f.GetValue(o))).ToArray();
            }
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && !created.Contains(obj))
            {
                created.Add(obj);
            }
        }

        public void Commit()
        {
            ended = true;
            manager.End(this);
        }

        public void Abort()
        {
            if (ended)
            {
                return;
            }
            foreach (KeyValuePair<DBObject, object[]> s in saved)
            {
                FieldInfo[] fields = Fields(s.Key);
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i].SetValue(s.Key, s.Value[i]);
                }
            }
            created.ForEach(o => o.Erase());
            Commit();
        }

        public void Dispose() => Abort();

        private static FieldInfo[] Fields(DBObject o)
        {
            var fields = new List<FieldInfo>();
            for (Type t = o.GetType(); t != typeof(Drawable); t = t.BaseType)
            {
                fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            }
            return fields.ToArray();
        }

        private static object Copy(object v) => v is Dictionary<string, ObjectId> d ? new Dictionary<string, ObjectId>(d, d.Comparer)
            : v is List<ObjectId> l ? new List<ObjectId>(l) : v is ResultBuffer r ? new ResultBuffer(r.AsArray()) : v;
    }

    public abstract class DBObject : Drawable
    {
        public ObjectId ObjectId { get; internal set; }
        public ObjectId ExtensionDictionary { get; private set; }
        public bool IsErased { get; private set; }
        public Handle Handle => ObjectId.Handle;
        public Database Database => ObjectId.Database;

        /// <summary>
        /// This stub erases the object even when it was not opened for write, whereas AutoCAD
        /// throws eNotOpenForWrite.
        /// </summary>
        public void Erase() => IsErased = true;
        public void UpgradeOpen() => Database?.TransactionManager.TopTransaction?.Track(this);

        public void CreateExtensionDictionary()
        {
            if (ExtensionDictionary.IsNull)
            {
                var dictionary = new DBDictionary();
                ExtensionDictionary = Database.AddObject(dictionary);
            }
        }

        internal DBObject CloneObject()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.ObjectId = copy.ExtensionDictionary = ObjectId.Null;
            return copy;
        }

        internal ObjectId Own(DBObject o)
        {
            if (o.ObjectId.IsNull)
            {
                (Database ?? throw new AcException("The owner is not in a database")).AddObject(o);
            }
            return o.ObjectId;
        }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddExtents(Extents3d src)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, src.MinPoint.X), Math.Min(MinPoint.Y, src.MinPoint.Y), Math.Min(MinPoint.Z, src.MinPoint.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, src.MaxPoint.X), Math.Max(MaxPoint.Y, src.MaxPoint.Y), Math.Max(MaxPoint.Z, src.MaxPoint.Z));
        }
    }

    public struct TypedValue
    {
        /// <summary>
        /// The type code is dropped in this stub, whereas AutoCAD keeps it as the value's TypeCode.
        /// </summary>
        public TypedValue(int typeCode, object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public sealed class ResultBuffer
    {
        private readonly List<TypedValue> values;

        public ResultBuffer(params TypedValue[] values)
        {
            this.values = new List<TypedValue>(values);
        }

        public TypedValue[] AsArray() => values.ToArray();
    }

    public class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }
    }

    public class DBDictionary : DBObject
    {
        private Dictionary<string, ObjectId> entries = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string searchKey) => entries.ContainsKey(searchKey);
        public ObjectId GetAt(string entryName) => entries.TryGetValue(entryName, out ObjectId id) ? id : throw new AcException("Key not found: " + entryName);
        public ObjectId SetAt(string searchKey, DBObject newValue) => entries[searchKey] = Own(newValue);
    }

    // The records by name.
    public abstract class SymbolTable : DBObject
    {
        private Dictionary<string, ObjectId> records = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Has(string key) => records.ContainsKey(key);
        public ObjectId this[string key] => records.TryGetValue(key, out ObjectId id) ? id : throw new AcException("Key not found: " + key);
        /// <summary>
        /// A record whose name is already present replaces the old entry in this stub, whereas
        /// AutoCAD rejects a duplicate record name.
        /// </summary>
        public ObjectId Add(SymbolTableRecord value) => records[value.Name] = Own(value);
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class BlockTable : SymbolTable
    {
    }

    public class LayerTable : SymbolTable
    {
    }

    public class LayerTableRecord : SymbolTableRecord
    {
    }

    public class TextStyleTable : SymbolTable
    {
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
    }

    // Enumerates the entities that are not erased, oldest first.
    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        private List<ObjectId> entities = new List<ObjectId>();

        public ObjectId AppendEntity(Entity entity)
        {
            entities.Add(Own(entity));
            return entity.ObjectId;
        }

        internal void Clear() => entities = new List<ObjectId>();
        public IEnumerator GetEnumerator() => entities.Where(id => !id.IsErased).GetEnumerator();
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public string Linetype { get; set; } = "ByLayer";
        public Color Color { get; set; } = Color.FromColorIndex(256);

        public int ColorIndex
        {
            get => Color.ColorIndex;
            set => Color = Color.FromColorIndex((short)value);
        }

        public abstract void TransformBy(Matrix3d transform);

        // The bounds of the entity's lines; an entity without lines has none.
        public Extents3d GeometricExtents
        {
            get
            {
                Point3d[] points = Lines().SelectMany(l => l).ToArray();
                if (points.Length == 0)
                {
                    throw new AcException("eInvalidExtents");
                }
                return new Extents3d(new Point3d(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                    new Point3d(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
            }
        }

        // The entity's lines (start and end) in world coordinates, as the graphics system stand-in draws them.
        internal virtual IEnumerable<Point3d[]> Lines() => Enumerable.Empty<Point3d[]>();
    }

    public abstract class Curve : Entity
    {
        public virtual Point3d StartPoint { get; set; }
        public virtual Point3d EndPoint { get; set; }
    }

    public class Line : Curve
    {
        public Line(Point3d pointer1, Point3d pointer2)
        {
            StartPoint = pointer1;
            EndPoint = pointer2;
        }

        internal override IEnumerable<Point3d[]> Lines() => new[] { new[] { StartPoint, EndPoint } };

        public override void TransformBy(Matrix3d transform)
        {
            StartPoint = StartPoint.TransformBy(transform);
            EndPoint = EndPoint.TransformBy(transform);
        }
    }

    public class Face : Entity
    {
        private Point3d[] vertices;

        /// <summary>
        /// The four edge visibility flags are ignored in this stub.
        /// </summary>
        public Face(Point3d vertex0, Point3d vertex1, Point3d vertex2, Point3d vertex3, bool visibleEdge0, bool visibleEdge1, bool visibleEdge2, bool visibleEdge3)
        {
            vertices = new[] { vertex0, vertex1, vertex2, vertex3 };
        }

        public override void TransformBy(Matrix3d transform) => vertices = vertices.Select(v => v.TransformBy(transform)).ToArray();
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
        }

        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId BlockTableRecord { get; }
        public Matrix3d BlockTransform => Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Normal, Point3d.Origin);

        // The lines of the block's entities, placed by the block transform.
        internal override IEnumerable<Point3d[]> Lines() =>
            ((BlockTableRecord)BlockTableRecord.Database.Find(BlockTableRecord.Handle.Value)).Cast<ObjectId>().Select(id => (Entity)id.Database.Find(id.Handle.Value))
            .SelectMany(e => e.Lines()).Select(l => l.Select(p => p.TransformBy(BlockTransform)).ToArray());

        public override void TransformBy(Matrix3d transform)
        {
            Vector3d xAxis = Vector3d.XAxis.TransformBy(transform * BlockTransform);
            Position = Position.TransformBy(transform);
            Normal = Normal.TransformBy(transform).GetNormal();
            Rotation = Math.Atan2(xAxis.Y, xAxis.X);
        }
    }

    public class MText : Entity
    {
        public string Contents { get; set; } = string.Empty;
        public Point3d Location { get; set; }
        public Vector3d Direction { get; set; } = Vector3d.XAxis;
        public double Width { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public ObjectId TextStyleId { get; set; }

        /// <summary>
        /// Only the location and direction move in this stub, so scaling leaves TextHeight and
        /// Width unchanged, whereas AutoCAD scales them as well.
        /// </summary>
        public override void TransformBy(Matrix3d transform)
        {
            Location = Location.TransformBy(transform);
            Direction = Direction.TransformBy(transform).GetNormal();
        }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    // An index colour (256 by layer, 0 by block) or a true colour, which has no index; nothing reads a true colour's values.
    public sealed class Color
    {
        private Color(short index)
        {
            ColorIndex = index;
        }

        public short ColorIndex { get; }

        /// <summary>
        /// The red, green and blue values are dropped in this stub, so every true colour is the
        /// same and none can be read back.
        /// </summary>
        public static Color FromRgb(byte red, byte green, byte blue) => new Color(-1);
        internal static Color FromColorIndex(short colorIndex) => new Color(colorIndex);
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract class Drawable
    {
    }

    public abstract class Geometry
    {
        public abstract bool Draw(Drawable value);
        public abstract bool PushModelTransform(Matrix3d matrix);
        public abstract bool PopModelTransform();
    }

    public abstract class WorldGeometry : Geometry
    {
    }

    public abstract class WorldDraw
    {
        public abstract WorldGeometry Geometry { get; }
    }

    // What a jig draws: the lines of the drawn entities, placed by the model transforms pushed at the time.
    internal sealed class LinesWorldDraw : WorldDraw
    {
        private readonly LinesGeometry geometry = new LinesGeometry();

        public override WorldGeometry Geometry => geometry;

        private sealed class LinesGeometry : WorldGeometry
        {
            private readonly Stack<Matrix3d> transforms = new Stack<Matrix3d>(new[] { Matrix3d.Identity });

            internal List<Point3d[]> Lines { get; } = new List<Point3d[]>();

            public override bool Draw(Drawable value)
            {
                Lines.AddRange(((DatabaseServices.Entity)value).Lines().Select(l => l.Select(p => p.TransformBy(transforms.Peek())).ToArray()));
                return true;
            }

            public override bool PushModelTransform(Matrix3d matrix)
            {
                transforms.Push(transforms.Peek() * matrix);
                return true;
            }

            public override bool PopModelTransform()
            {
                transforms.Pop();
                return true;
            }
        }
    }
}
