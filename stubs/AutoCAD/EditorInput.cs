// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.EditorInput): the editor writes to standard output and answers its prompts from the host's input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Host = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        None,
        OK,
        Cancel,
        Error,
        Keyword,
        Other
    }

    public enum SamplerStatus
    {
        OK,
        NoChange,
        Cancel
    }

    // An answer is one line; ESC or the end of the input cancels.
    public class Editor
    {
        private ObjectId[] implied = new ObjectId[0];

        internal Editor(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public void WriteMessage(string message, params object[] parameter) =>
            Console.Write(parameter.Length == 0 ? message : string.Format(message, parameter));

        public void Command(params object[] parameter) => Host.RunCommand(Text(parameter[0]), parameter.Skip(1).Select(Text));

        public void Regen()
        {
        }

        private static string Text(object o) => o is Point3d p ? string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", p.X, p.Y, p.Z)
            : o is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : o?.ToString() ?? string.Empty;

        private static string Ask(string message, KeywordCollection keywords)
        {
            Console.Write(message + (keywords.Count > 0 && !message.Contains("[") ? " [" + string.Join("/", keywords) + "]: " : string.Empty));
            string s = Host.NextInput()?.Trim();
            return s == null || s.Equals("ESC", StringComparison.OrdinalIgnoreCase) ? null : s;
        }

        private static string Keyword(KeywordCollection keywords, string s) =>
            keywords.FirstOrDefault(k => k.Equals(s, StringComparison.OrdinalIgnoreCase)) ??
            (s.Length > 0 && keywords.Count(k => k.StartsWith(s, StringComparison.OrdinalIgnoreCase)) == 1 ? keywords.First(k => k.StartsWith(s, StringComparison.OrdinalIgnoreCase)) : null);

        private static bool TryPoint(string s, out Point3d point)
        {
            double[] c = s.Split(',').Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : double.NaN).ToArray();
            point = c.Length >= 2 && c.Length <= 3 && !c.Any(double.IsNaN) ? new Point3d(c[0], c[1], c.Length > 2 ? c[2] : 0) : Point3d.Origin;
            return c.Length >= 2 && c.Length <= 3 && !c.Any(double.IsNaN);
        }

        private ObjectId Find(string handle)
        {
            Database db = Document.Database;
            return long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long h) && db.Find(h) is Entity e && !e.IsErased
                ? e.ObjectId : ObjectId.Null;
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetPoint(new PromptCornerOptions(message, basePoint));
        public PromptPointResult GetCorner(PromptCornerOptions options) => GetPoint(options);

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string s = Ask(options.Message, options.Keywords);
                if (s == null || (s.Length == 0 && options.AllowNone))
                {
                    return new PromptPointResult(s == null ? PromptStatus.Cancel : PromptStatus.None);
                }
                if (Keyword(options.Keywords, s) is string keyword)
                {
                    return new PromptPointResult(PromptStatus.Keyword) { StringResult = keyword };
                }
                if (TryPoint(s, out Point3d point))
                {
                    return new PromptPointResult(PromptStatus.OK) { Value = point };
                }
                Console.Write("\nA point (x,y or x,y,z) is needed.");
            }
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

        // The answer is an entity handle, optionally followed by the picked point.
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string s = Ask(options.Message, options.Keywords);
                if (s == null || (s.Length == 0 && options.AllowNone))
                {
                    return new PromptEntityResult(s == null ? PromptStatus.Cancel : PromptStatus.None);
                }
                if (Keyword(options.Keywords, s) is string keyword)
                {
                    return new PromptEntityResult(PromptStatus.Keyword) { StringResult = keyword };
                }
                string[] parts = s.Split(new[] { ' ' }, 2);
                ObjectId id = Find(parts[0]);
                Type type = id.IsNull ? null : Document.Database.Find(id.Handle.Value).GetType();
                if (id.IsNull)
                {
                    Console.Write("\nNo object found.");
                }
                else if (options.Allowed.Count > 0 && !options.Allowed.Any(a => a.Value ? a.Key == type : a.Key.IsAssignableFrom(type)))
                {
                    Console.Write(options.RejectMessage);
                }
                else
                {
                    TryPoint(parts.Length > 1 ? parts[1] : string.Empty, out Point3d picked);
                    return new PromptEntityResult(PromptStatus.OK) { ObjectId = id, PickedPoint = picked };
                }
            }
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions());

        // The answer is a list of entity handles, or ALL for every entity in model space.
        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            string s = Ask(options.MessageForAdding ?? "\nSelect objects: ", new KeywordCollection());
            if (s == null)
            {
                return new PromptSelectionResult(PromptStatus.Cancel, null);
            }
            List<ObjectId> ids = s.Equals("ALL", StringComparison.OrdinalIgnoreCase) ? Document.Database.CurrentSpace.Cast<ObjectId>().ToList()
                : s.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Find).Where(id => !id.IsNull).Distinct().ToList();
            return Selection(options.SingleOnly ? ids.Take(1) : ids);
        }

        public PromptSelectionResult SelectImplied() => Selection(implied.Where(id => id.IsValid && !id.IsErased));

        public void SetImpliedSelection(ObjectId[] selectedObjects) => implied = selectedObjects ?? new ObjectId[0];

        private static PromptSelectionResult Selection(IEnumerable<ObjectId> ids)
        {
            ObjectId[] found = ids.ToArray();
            return found.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(found));
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

        public PromptResult GetString(PromptStringOptions options)
        {
            string s = Ask(options.Message, options.Keywords);
            if (s == null)
            {
                return new PromptResult(PromptStatus.Cancel);
            }
            s = s.Length == 0 && options.UseDefaultValue ? options.DefaultValue : options.AllowSpaces ? s : s.Split(' ')[0];
            return new PromptResult(PromptStatus.OK) { StringResult = s };
        }

        public PromptResult GetKeywords(string message, params string[] globalKeywords)
        {
            var options = new PromptKeywordOptions(message);
            options.Keywords.AddRange(globalKeywords);
            return GetKeywords(options);
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                string s = Ask(options.Message, options.Keywords);
                if (s == null || (s.Length == 0 && options.AllowNone && string.IsNullOrEmpty(options.Keywords.Default)))
                {
                    return new PromptResult(s == null ? PromptStatus.Cancel : PromptStatus.None);
                }
                string keyword = s.Length == 0 ? options.Keywords.Default : Keyword(options.Keywords, s);
                if (!string.IsNullOrEmpty(keyword))
                {
                    return new PromptResult(PromptStatus.OK) { StringResult = keyword };
                }
                Console.Write("\nInvalid option keyword.");
            }
        }

        // Samples once from the input, then updates the jig's entity or drawing.
        public PromptResult Drag(Jig jig)
        {
            var prompts = new JigPrompts(this);
            jig.Sample(prompts);
            if (prompts.Result?.Status == PromptStatus.OK)
            {
                jig.Refresh();
            }
            return prompts.Result ?? new PromptResult(PromptStatus.Cancel);
        }
    }

    public class KeywordCollection : List<string>
    {
        public string Default { get; set; }
        public void Add(string globalName, string localName, string displayName) => Add(globalName);
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message)
        {
            Message = message ?? string.Empty;
        }

        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AllowNone { get; set; }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message)
        {
        }

        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    public class PromptCornerOptions : PromptPointOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message)
        {
            BasePoint = basePoint;
            UseBasePoint = true;
        }
    }

    public class PromptEntityOptions : PromptOptions
    {
        internal readonly List<KeyValuePair<Type, bool>> Allowed = new List<KeyValuePair<Type, bool>>();

        public PromptEntityOptions(string message) : base(message)
        {
        }

        internal string RejectMessage { get; private set; } = "\nObject of the wrong type.";
        public void SetRejectMessage(string message) => RejectMessage = message;
        public void AddAllowedClass(Type type, bool exactMatch) => Allowed.Add(new KeyValuePair<Type, bool>(type, exactMatch));
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message)
        {
        }

        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = string.Empty;
        public bool UseDefaultValue { get; set; }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message)
        {
        }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public string MessageForRemoval { get; set; }
        public bool SingleOnly { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status)
        {
            Status = status;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; internal set; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status) : base(status)
        {
        }

        public Point3d Value { get; internal set; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status) : base(status)
        {
        }

        public ObjectId ObjectId { get; internal set; }
        public Point3d PickedPoint { get; internal set; }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id)
        {
            ObjectId = id;
        }

        public ObjectId ObjectId { get; }
    }

    public class SelectionSet : IEnumerable
    {
        private readonly ObjectId[] ids;

        internal SelectionSet(ObjectId[] ids)
        {
            this.ids = ids;
        }

        public int Count => ids.Length;
        public SelectedObject this[int index] => new SelectedObject(ids[index]);
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
        public IEnumerator GetEnumerator() => ids.Select(id => new SelectedObject(id)).GetEnumerator();
    }

    public abstract class Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);
        internal SamplerStatus Sample(JigPrompts prompts) => Sampler(prompts);
        internal abstract void Refresh();
    }

    public abstract class EntityJig : Jig
    {
        protected EntityJig(Entity entity)
        {
            Entity = entity;
        }

        public Entity Entity { get; }
        protected abstract bool Update();
        internal override void Refresh() => Update();
    }

    public abstract class DrawJig : Jig
    {
        protected abstract bool WorldDraw(WorldDraw draw);
        internal override void Refresh() => WorldDraw(new LinesWorldDraw());
    }

    public class JigPromptPointOptions : PromptPointOptions
    {
        public JigPromptPointOptions() : base(string.Empty)
        {
        }

        public JigPromptPointOptions(string message) : base(message)
        {
        }
    }

    public class JigPrompts
    {
        private readonly Editor editor;

        internal JigPrompts(Editor editor)
        {
            this.editor = editor;
        }

        internal PromptResult Result { get; private set; }
        public PromptPointResult AcquirePoint(string message) => AcquirePoint(new JigPromptPointOptions(message));

        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            var result = editor.GetPoint(options);
            Result = result;
            return result;
        }
    }
}
