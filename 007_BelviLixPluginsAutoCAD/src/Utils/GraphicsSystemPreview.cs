using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace BelviLix.Plugins.AutoCAD.Utils
{
    // A top view of drawing objects in a window: dragging with the left or middle button pans, the wheel zooms, and the view is drawn again on paint and resize.
    public class GraphicsSystemPreview : IDisposable
    {
        private readonly List<string> handles;
        private Size size;
        private Point3d center;
        // Pixels per drawing unit.
        private double zoom = 1;
        private System.Drawing.Point? dragFrom;

        // The view starts centred on the objects' positions.
        public GraphicsSystemPreview(IEnumerable<string> handles)
        {
            this.handles = handles.ToList();
            this.handles.Select(ACADUtils.GetPosition).ToList().ForEach(p => center += new Vector3d(p.X, p.Y, p.Z).DivideBy(this.handles.Count));
        }

        // World to window pixels, y pointing down.
        private Matrix3d View => Matrix3d.Displacement(new Vector3d(size.Width / 2.0, size.Height / 2.0, 0))
            * new Matrix3d(new[] { zoom, 0, 0, 0, 0, -zoom, 0, 0, 0, 0, zoom, 0, 0, 0, 0, 1 }) * Matrix3d.Displacement(Point3d.Origin - center);

        // Objects erased since are left out.
        public void RefreshView()
        {
            var draw = new WorldDraw();
            ACADUtils.Transact(t => handles.Select(ACADUtils.Id).Where(id => !id.IsErased).All(id => draw.Geometry.Draw(((Entity)t.GetObject(id, OpenMode.ForRead)).GetTransformedCopy(View))));
        }

        public void OnSizeChanged(Size newSize)
        {
            size = newSize;
            RefreshView();
        }

        public void OnMouseDown(bool left, bool right, bool middle, System.Drawing.Point location) => dragFrom = left || middle ? location : (System.Drawing.Point?)null;

        public void OnMouseUp(bool left, bool right, bool middle, System.Drawing.Point location) => dragFrom = null;

        public void OnMouseMove(bool left, bool right, bool middle, System.Drawing.Point location, Size clientSize)
        {
            if (dragFrom.HasValue && (left || middle))
            {
                size = clientSize;
                center -= new Vector3d((location.X - dragFrom.Value.X) / zoom, (dragFrom.Value.Y - location.Y) / zoom, 0);
                dragFrom = location;
                RefreshView();
            }
        }

        // One wheel notch (120) zooms by a fifth about the view centre.
        public void OnMouseWheel(int delta)
        {
            zoom *= Math.Pow(1.2, delta / 120.0);
            RefreshView();
        }

        public void Dispose() => handles.Clear();
    }
}
