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
            // The parts were placed.
            Retry,
            Cancel
        }

        // The user drags the parts by the base point to a point, picked in world coordinates; with zOffset the point gets that height.
        public static JigglingResult Jigg(AcadHandlesList parts, Point3D basePoint, double? zOffset = null)
        {
            ACADUtils.UseWorldCoordinateSystem();
            try
            {
                return ACADUtils.Transact(t =>
                {
                    var jig = new PartsJig(parts.Select(h => (Entity)t.GetObject(ACADUtils.Id(h), OpenMode.ForWrite)).ToList());
                    if (AcApp.DocumentManager.MdiActiveDocument.Editor.Drag(jig).Status != PromptStatus.OK)
                    {
                        return JigglingResult.Cancel;
                    }
                    Matrix3d move = Matrix3d.Displacement(new Point3d(jig.Point.X, jig.Point.Y, zOffset ?? jig.Point.Z) - new Point3d(basePoint.X, basePoint.Y, basePoint.Z));
                    jig.Entities.ForEach(e => e.TransformBy(move));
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
            public PartsJig(List<Entity> entities)
            {
                Entities = entities;
            }

            public List<Entity> Entities { get; }
            public Point3d Point { get; private set; }

            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                PromptPointResult result = prompts.AcquirePoint("\nSpecify insertion point: ");
                Point = result.Value;
                return result.Status == PromptStatus.OK ? SamplerStatus.OK : SamplerStatus.Cancel;
            }

            protected override bool WorldDraw(WorldDraw draw) => Entities.All(draw.Geometry.Draw);
        }
    }
}
