// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.GraphicsSystem, Autodesk.AutoCAD.UniqueString): a plain renderer that draws the lines of a view's
// objects into the device's window with System.Drawing, seen from the view's camera.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD
{
    public sealed class UniqueString
    {
        private static readonly Dictionary<string, UniqueString> strings = new Dictionary<string, UniqueString>();

        private UniqueString()
        {
        }

        public static UniqueString Intern(string value) => strings.TryGetValue(value, out UniqueString s) ? s : strings[value] = new UniqueString();
    }
}

namespace Autodesk.AutoCAD.GraphicsSystem
{
    // This renderer meets every requirement (see GraphicsKernel), so none is kept.
    public sealed class KernelDescriptor
    {
        public void addRequirement(UniqueString capability)
        {
        }
    }

    public class Manager
    {
        internal Manager()
        {
        }

        public static GraphicsKernel AcquireGraphicsKernel(KernelDescriptor descriptor) => new GraphicsKernel();
        public Device CreateAutoCADDevice(GraphicsKernel kernel, IntPtr hwnd) => new Device(hwnd);
        public Model CreateAutoCADModel(GraphicsKernel kernel) => new Model();
    }

    // The kernel that meets a descriptor's requirements; this renderer meets them all.
    public sealed class GraphicsKernel
    {
        internal GraphicsKernel()
        {
        }
    }

    public class Model : IDisposable
    {
        internal Model()
        {
        }

        public void Dispose()
        {
        }
    }

    // Draws its views into the window on Update; the whole window is the view's viewport.
    public class Device : IDisposable
    {
        private readonly IntPtr hwnd;
        private readonly List<View> views = new List<View>();
        private Size size;

        internal Device(IntPtr hwnd)
        {
            this.hwnd = hwnd;
        }

        public bool Add(View view)
        {
            views.Add(view);
            view.Device = this;
            return true;
        }

        public bool Erase(View view)
        {
            view.Device = null;
            return views.Remove(view);
        }

        public void OnSize(Size size) => this.size = size;

        public void Update()
        {
            Control control = Control.FromHandle(hwnd);
            if (control == null || control.IsDisposed)
            {
                return;
            }
            using (Graphics graphics = control.CreateGraphics())
            {
                graphics.Clear(System.Drawing.Color.Black);
                views.ForEach(v => v.Draw(graphics, size));
            }
        }

        public void Dispose() => views.ToList().ForEach(v => Erase(v));
    }

    // A camera looking from position at target; the field (width x height, in drawing units) fills the viewport as far as its aspect allows.
    public class View : IDisposable
    {
        private readonly List<Drawable> drawables = new List<Drawable>();
        private Point3d position = new Point3d(0, 0, 1);
        private Point3d target = Point3d.Origin;
        private Vector3d up = Vector3d.YAxis;
        private double fieldWidth = 1, fieldHeight = 1;
        private bool invalid = true;

        internal Device Device { get; set; }

        public bool Add(Drawable drawable, Model model)
        {
            drawables.Add(drawable);
            return true;
        }

        public void EraseAll() => drawables.Clear();

        public void SetView(Point3d position, Point3d target, Vector3d upVector, double fieldWidth, double fieldHeight)
        {
            this.position = position;
            this.target = target;
            up = upVector.GetNormal();
            this.fieldWidth = fieldWidth;
            this.fieldHeight = fieldHeight;
        }

        // A factor above 1 narrows the field, so the objects look bigger.
        public void Zoom(double factor)
        {
            fieldWidth /= factor;
            fieldHeight /= factor;
        }

        // Moves camera and target by the vector in camera coordinates: x to the right, y up, z towards the camera.
        public void Dolly(Vector3d vector)
        {
            Vector3d back = (position - target).GetNormal();
            Vector3d move = up.CrossProduct(back) * vector.X + up * vector.Y + back * vector.Z;
            position += move;
            target += move;
        }

        public void Invalidate() => invalid = true;

        public void Update()
        {
            if (invalid)
            {
                invalid = false;
                Device?.Update();
            }
        }

        public void Dispose() => EraseAll();

        // Lines are drawn in white on the device's black.
        internal void Draw(Graphics graphics, Size size)
        {
            Vector3d back = (position - target).GetNormal(), right = up.CrossProduct(back);
            double scale = Math.Min(size.Width / fieldWidth, size.Height / fieldHeight);
            PointF Pixel(Point3d p) => new PointF((float)(size.Width / 2.0 + (p - target).DotProduct(right) * scale),
                (float)(size.Height / 2.0 - (p - target).DotProduct(up) * scale));
            foreach (Point3d[] line in drawables.OfType<Entity>().Where(e => !e.IsErased).SelectMany(e => e.Lines()))
            {
                graphics.DrawLine(Pens.White, Pixel(line[0]), Pixel(line[1]));
            }
        }
    }
}
