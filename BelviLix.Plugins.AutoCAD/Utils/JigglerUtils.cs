using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using BelviLix.Plugins.MagiCOM;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BelviLix.Plugins.AutoCAD.Utils
{
    public static class JigglerUtils
    {
        public enum JigglingResult
        {
            /// <summary>
            /// The parts were placed.
            /// </summary>
            Retry,
            Cancel
        }

        /// <summary>
        /// The user drags the parts by the base point to a point, picked in world coordinates; with
        /// zOffset the point gets that height.
        /// </summary>
        public static JigglingResult Jigg(AcadHandlesList parts, Point3D basePoint, double? zOffset = null)
        {
            ACADUtils.UseWorldCoordinateSystem();
            try
            {
                return ACADUtils.Transact(t =>
                {
                    var jig = new PartsJig(
                        parts.Select(h => (Entity)t.GetObject(ACADUtils.Id(h), OpenMode.ForWrite)).ToList(),
                        new Point3d(basePoint.X, basePoint.Y, basePoint.Z));
                    if (AcApp.DocumentManager.MdiActiveDocument.Editor.Drag(jig).Status != PromptStatus.OK)
                    {
                        return JigglingResult.Cancel;
                    }
                    Matrix3d move = Matrix3d.Displacement(new Point3d(jig.Point.X, jig.Point.Y, zOffset ?? jig.Point.Z)
                        - new Point3d(basePoint.X, basePoint.Y, basePoint.Z));
                    foreach (Entity entity in jig.Entities)
                    {
                        entity.TransformBy(move);
                    }
                    return JigglingResult.Retry;
                });
            }
            finally
            {
                ACADUtils.RestoreCurrentCoordinateSystem();
            }
        }

        private class PartsJig : DrawJig
        {
            private readonly Point3d basePoint;

            public PartsJig(List<Entity> entities, Point3d basePoint)
            {
                Entities = entities;
                this.basePoint = basePoint;
                Point = basePoint;
            }

            public List<Entity> Entities { get; }
            public Point3d Point { get; private set; }

            /// <summary>
            /// NoChange while the cursor stays at the point sampled last, so the parts are not drawn again.
            /// </summary>
            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                PromptPointResult result = prompts.AcquirePoint("\nSpecify insertion point: ");
                if (result.Status != PromptStatus.OK)
                {
                    return SamplerStatus.Cancel;
                }
                if (result.Value == Point)
                {
                    return SamplerStatus.NoChange;
                }
                Point = result.Value;
                return SamplerStatus.OK;
            }

            /// <summary>
            /// The parts are drawn moved from the base point to the sampled point, so they follow the
            /// cursor.
            /// </summary>
            protected override bool WorldDraw(WorldDraw draw)
            {
                draw.Geometry.PushModelTransform(Matrix3d.Displacement(Point - basePoint));
                foreach (Entity entity in Entities)
                {
                    draw.Geometry.Draw(entity);
                }
                draw.Geometry.PopModelTransform();
                return true;
            }
        }
    }
}
