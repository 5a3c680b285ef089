// Stand-in for the data types of the design program BelviLix for AutoCAD's MagiCOM interface, and its ValneRa platform settings reader.
using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.MagiCOM;

namespace BelviLix.Plugins.MagiCOM
{
    // Part handles (hex strings) of the drawing.
    public class AcadHandlesList : List<string>
    {
        public AcadHandlesList()
        {
        }

        public AcadHandlesList(string handle)
        {
            Add(handle);
        }

        public AcadHandlesList(IEnumerable<string> handles) : base(handles)
        {
        }

        public IEnumerable<string> GetHandlesList()
        {
            return this;
        }
    }

    public interface IBelviLixConnectionStub
    {
        int Id { get; }
        Point3D Position { get; }
        Vector3D Direction { get; }
        Vector3D Normal { get; }
        MagiDefines.EWA_SystemType SysType { get; }
        // 0 round (Diameter), 1 rectangular (Width x Height).
        int ShapeID { get; }
        double Diameter { get; }
        double Height { get; }
        double Width { get; }
    }

    // A connection of a stub object; stubs sort by Id.
    public class BelviLixConnectionStub : IBelviLixConnectionStub, IComparable<BelviLixConnectionStub>
    {
        public int Id { get; set; }
        public Point3D Position { get; set; }
        public Vector3D Direction { get; set; }
        public Vector3D Normal { get; set; }
        public MagiDefines.EWA_SystemType SysType { get; set; }
        public int ShapeID { get; set; }
        public double Diameter { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }

        public int CompareTo(BelviLixConnectionStub other)
        {
            return Id.CompareTo(other.Id);
        }
    }

    public class MagiProjDuctSize
    {
        // "250" for a round size, "400x200" (width x height) for a rectangular one.
        public string Name { get; set; }
    }

    public class MagiProjDuctSerie
    {
        public string Name { get; set; }
        public List<MagiProjDuctSize> Sizes { get; set; } = new List<MagiProjDuctSize>();
    }
}

namespace BelviLix.Plugins.ValneRa
{
    public class ValneRaUtils
    {
        private static readonly ValneRaUtils Instance = new ValneRaUtils();

        public static ValneRaUtils GetValneRaUtilsInstance()
        {
            return Instance;
        }

        // The platform settings of the running design program, read from its project.
        public PlatformSettings ReadPlatformSettings()
        {
            return MagiComUtils.GetMagiComUtilsInstance().ReadPlatformSettings();
        }
    }
}
