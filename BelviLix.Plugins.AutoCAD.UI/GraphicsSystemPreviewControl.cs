using System.Windows.Forms;
using BelviLix.Plugins.AutoCAD.Utils;

namespace BelviLix.Plugins.AutoCAD.UI
{
    /// <summary>
    /// Forwards paint, resize, mouse and wheel events to a GraphicsSystemPreview. Without a
    /// preview, or in the designer, it behaves as a plain control.
    /// </summary>
    public class GraphicsSystemPreviewControl : Control
    {
        GraphicsSystemPreview graphicsPreview;

        public GraphicsSystemPreviewControl()
        {
        }

        /// <summary>
        /// The control takes ownership: Dispose also disposes the preview given here. Passing null
        /// detaches it without disposing the old one.
        /// </summary>
        public void SetGSPreview(GraphicsSystemPreview graphicsPreview)
        {
            this.graphicsPreview = graphicsPreview;
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);
            if (!DesignModeUtils.IsDesignMode)
            {
                if (graphicsPreview != null)
                {
                    graphicsPreview.RefreshView();
                }
            }
        }

        protected override void OnSizeChanged(System.EventArgs e)
        {
            base.OnSizeChanged(e);
            if (!DesignModeUtils.IsDesignMode)
            {
                if (graphicsPreview != null)
                {
                    graphicsPreview.OnSizeChanged(this.Size);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (!DesignModeUtils.IsDesignMode)
            {
                if (graphicsPreview != null)
                {
                    graphicsPreview.OnMouseDown(e.Button == MouseButtons.Left, e.Button == MouseButtons.Right, e.Button == MouseButtons.Middle, e.Location);

                    // Takes focus on click so the following mouse-wheel events reach this control.
                    Focus();
                }
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!DesignModeUtils.IsDesignMode)
            {
                if (graphicsPreview != null)
                {
                    graphicsPreview.OnMouseUp(e.Button == MouseButtons.Left, e.Button == MouseButtons.Right, e.Button == MouseButtons.Middle, e.Location);
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!DesignModeUtils.IsDesignMode)
            {
                if (graphicsPreview != null)
                {
                    graphicsPreview.OnMouseMove(e.Button == MouseButtons.Left, e.Button == MouseButtons.Right, e.Button == MouseButtons.Middle, e.Location, this.ClientRectangle.Size);
                }
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!DesignModeUtils.IsDesignMode)
            {
                if (graphicsPreview != null)
                {
                    // Wheel events can arrive while the pointer is outside the control, because
                    // focus routes them here; zoom only applies when the pointer is over it.
                    if (this.ClientRectangle.Contains(e.Location))
                    {
                        graphicsPreview.OnMouseWheel(e.Delta);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the preview only on the dispose path, not from the finalizer, and does not
            // clear the field.
            if (disposing && graphicsPreview != null)
            {
                graphicsPreview.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
