using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsSystem;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BelviLix.Plugins.AutoCAD.Utils
{
    /// <summary>
    /// A top view of drawing objects in a control's window, drawn by AutoCAD's graphics system:
    /// dragging with the left or middle button pans, the wheel zooms, and the view is drawn again on
    /// paint and resize.
    /// </summary>
    public class GraphicsSystemPreview : IDisposable
    {
        private readonly List<string> handles;
        private Control control;
        private Autodesk.AutoCAD.GraphicsSystem.Device device;
        private Model model;
        private Autodesk.AutoCAD.GraphicsSystem.View view;
        /// <summary>
        /// The drawing units that the view shows across and down.
        /// </summary>
        private double fieldWidth;
        private double fieldHeight;
        private System.Drawing.Point? dragFrom;

        public GraphicsSystemPreview(IEnumerable<string> handles)
        {
            this.handles = handles.ToList();
        }

        /// <summary>
        /// The control whose window shows the objects; the graphics device is made on that window once
        /// it exists.
        /// </summary>
        public void SetControl(Control control)
        {
            this.control = control;
        }

        public void RefreshView()
        {
            if (Open())
            {
                view.Invalidate();
                view.Update();
            }
        }

        public void OnSizeChanged(Size newSize)
        {
            if (Open())
            {
                device.OnSize(newSize);
                RefreshView();
            }
        }

        public void OnMouseDown(bool left, bool right, bool middle, System.Drawing.Point location)
        {
            dragFrom = left || middle ? location : (System.Drawing.Point?)null;
        }

        public void OnMouseUp(bool left, bool right, bool middle, System.Drawing.Point location)
        {
            dragFrom = null;
        }

        /// <summary>
        /// The objects follow the pointer while a button is held.
        /// </summary>
        public void OnMouseMove(bool left, bool right, bool middle, System.Drawing.Point location, Size clientSize)
        {
            if (dragFrom.HasValue && (left || middle) && Open())
            {
                double unitsPerPixel = Math.Max(fieldWidth / clientSize.Width, fieldHeight / clientSize.Height);
                view.Dolly(new Vector3d((dragFrom.Value.X - location.X) * unitsPerPixel,
                    (location.Y - dragFrom.Value.Y) * unitsPerPixel, 0));
                dragFrom = location;
                RefreshView();
            }
        }

        /// <summary>
        /// One wheel notch (120) zooms by a fifth about the view centre.
        /// </summary>
        public void OnMouseWheel(int delta)
        {
            if (Open())
            {
                double factor = Math.Pow(1.2, delta / 120.0);
                view.Zoom(factor);
                fieldWidth /= factor;
                fieldHeight /= factor;
                RefreshView();
            }
        }

        public void Dispose()
        {
            if (device != null)
            {
                view.EraseAll();
                device.Erase(view);
                view.Dispose();
                model.Dispose();
                device.Dispose();
                device = null;
            }
            handles.Clear();
        }

        /// <summary>
        /// Makes the device on the control's window with a view that holds the objects (erased ones
        /// left out) and looks down on them all; false while the control has no window.
        /// </summary>
        private bool Open()
        {
            if (device != null)
            {
                return true;
            }
            if (control == null || !control.IsHandleCreated)
            {
                return false;
            }
            var descriptor = new KernelDescriptor();
            descriptor.addRequirement(UniqueString.Intern("3D Drawing"));
            GraphicsKernel kernel = Manager.AcquireGraphicsKernel(descriptor);
            Manager manager = AcApp.DocumentManager.MdiActiveDocument.GraphicsManager;
            device = manager.CreateAutoCADDevice(kernel, control.Handle);
            model = manager.CreateAutoCADModel(kernel);
            view = new Autodesk.AutoCAD.GraphicsSystem.View();
            device.Add(view);
            device.OnSize(control.ClientSize);
            Extents3d? extents = ACADUtils.Transact(t =>
            {
                Extents3d? all = null;
                foreach (ObjectId id in handles.Select(ACADUtils.Id).Where(id => !id.IsErased))
                {
                    var entity = (Entity)t.GetObject(id, OpenMode.ForRead);
                    view.Add(entity, model);
                    Extents3d bounds = entity.GeometricExtents;
                    if (all.HasValue)
                    {
                        bounds.AddExtents(all.Value);
                    }
                    all = bounds;
                }
                return all;
            });
            if (extents.HasValue)
            {
                // A tenth of the objects' size is left free around them.
                Point3d min = extents.Value.MinPoint, max = extents.Value.MaxPoint;
                Point3d center = min + (max - min).DivideBy(2);
                fieldWidth = Math.Max(max.X - min.X, 1) * 1.2;
                fieldHeight = Math.Max(max.Y - min.Y, 1) * 1.2;
                view.SetView(center + Vector3d.ZAxis, center, Vector3d.YAxis, fieldWidth, fieldHeight);
            }
            return true;
        }
    }
}
