// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.EditorInput): the editor writes to standard output and answers its prompts from the host's input.
using System;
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
        Error = -5001,
        Cancel = -5002,
        OK = 5100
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
        private readonly Document document;

        internal Editor(Document document)
        {
            this.document = document;
        }

        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public void WriteMessage(string message, params object[] parameter) =>
            Console.Write(parameter.Length == 0 ? message : string.Format(message, parameter));

        public void Command(params object[] parameter) => Host.RunCommand(Text(parameter[0]), parameter.Skip(1).Select(Text));

        /// <summary>
        /// Empty in this stub, whereas AutoCAD regenerates the drawing display.
        /// </summary>
        public void Regen()
        {
        }

        private static string Text(object o) => o is Point3d p ? string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", p.X, p.Y, p.Z)
            : o is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : o?.ToString() ?? string.Empty;

        private static string Ask(string message)
        {
            Console.Write(message);
            string s = Host.NextInput()?.Trim();
            return s == null || s.Equals("ESC", StringComparison.OrdinalIgnoreCase) ? null : s;
        }

        private static bool TryPoint(string s, out Point3d point)
        {
            double[] c = s.Split(',').Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : double.NaN).ToArray();
            point = c.Length >= 2 && c.Length <= 3 && !c.Any(double.IsNaN) ? new Point3d(c[0], c[1], c.Length > 2 ? c[2] : 0) : Point3d.Origin;
            return c.Length >= 2 && c.Length <= 3 && !c.Any(double.IsNaN);
        }

        private ObjectId Find(string handle)
        {
            Database db = document.Database;
            return long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long h) && db.Find(h) is Entity e && !e.IsErased
                ? e.ObjectId : ObjectId.Null;
        }

        // The corner is answered as a point; no rectangle from the base point is shown here.
        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetPoint(message);

        public PromptPointResult GetPoint(string message)
        {
            while (true)
            {
                string s = Ask(message);
                if (s == null)
                {
                    return new PromptPointResult(PromptStatus.Cancel);
                }
                if (TryPoint(s, out Point3d point))
                {
                    return new PromptPointResult(PromptStatus.OK) { Value = point };
                }
                Console.Write("\nA point (x,y or x,y,z) is needed.");
            }
        }

        // The answer is a list of entity handles, or ALL for every entity in model space.
        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            string s = Ask(options.MessageForAdding ?? "\nSelect objects: ");
            if (s == null)
            {
                return new PromptSelectionResult(PromptStatus.Cancel, null);
            }
            List<ObjectId> ids = s.Equals("ALL", StringComparison.OrdinalIgnoreCase) ? document.Database.CurrentSpace.Cast<ObjectId>().ToList()
                : s.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Find).Where(id => !id.IsNull).Distinct().ToList();
            ObjectId[] found = (options.SingleOnly ? ids.Take(1) : ids).ToArray();
            return found.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new IdSelectionSet(found));
        }

        // Nothing is selected before a command here: the host has no pick-first selection.
        public PromptSelectionResult SelectImplied() => new PromptSelectionResult(PromptStatus.Error, null);

        public PromptResult GetString(PromptStringOptions options)
        {
            string s = Ask(options.Message);
            if (s == null)
            {
                return new PromptResult(PromptStatus.Cancel);
            }
            return new PromptResult(PromptStatus.OK) { StringResult = options.AllowSpaces ? s : s.Split(' ')[0] };
        }

        // Samples once from the input, then draws the jig.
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

    public class PromptStringOptions
    {
        public PromptStringOptions(string message)
        {
            Message = message ?? string.Empty;
        }

        internal string Message { get; }
        public bool AllowSpaces { get; set; }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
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

    public abstract class SelectionSet
    {
        public abstract int Count { get; }
        public abstract SelectedObject this[int index] { get; }
        public abstract ObjectId[] GetObjectIds();
    }

    // The selection set that the editor's prompts answer with.
    internal sealed class IdSelectionSet : SelectionSet
    {
        private readonly ObjectId[] ids;

        internal IdSelectionSet(ObjectId[] ids)
        {
            this.ids = ids;
        }

        public override int Count => ids.Length;
        public override SelectedObject this[int index] => new SelectedObject(ids[index]);
        public override ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    }

    public abstract class Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);
        internal SamplerStatus Sample(JigPrompts prompts) => Sampler(prompts);
        internal abstract void Refresh();
    }

    public abstract class DrawJig : Jig
    {
        protected abstract bool WorldDraw(WorldDraw draw);
        internal override void Refresh() => WorldDraw(new LinesWorldDraw());
    }

    public class JigPrompts
    {
        private readonly Editor editor;

        internal JigPrompts(Editor editor)
        {
            this.editor = editor;
        }

        internal PromptResult Result { get; private set; }

        public PromptPointResult AcquirePoint(string message)
        {
            PromptPointResult result = editor.GetPoint(message);
            Result = result;
            return result;
        }
    }
}
