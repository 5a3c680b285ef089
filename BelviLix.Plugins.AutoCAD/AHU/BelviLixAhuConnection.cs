/*
 * Writes a unit connection's system, airflow and duct or pipe size onto its stub part through
 * MagiCOM attribute paths.
 */
using System.Runtime.Serialization;
using BelviLix.Plugins.MagiCOM;

namespace BelviLix.Plugins.AutoCAD.AHU
{
    /// <summary>
    /// A unit's connection whose stub (Handle) is a MagiCOM object; a connection without a stub has
    /// nothing to write.
    /// </summary>
    [DataContract]
    public class BelviLixAhuConnection : AutoCADAhuConnection
    {
        public override void WriteConnectionStubDuctData()
        {
            // A Dim2 above 0 means rectangular. Dim1 400 with Dim2 200 writes shape 1, width 400,
            // height 200 and diameter 0, while Dim1 250 with Dim2 0 writes shape 0 and diameter
            // 250.
            bool rectangular = Dim2 > 0;
            Write(("/part/system/id", SystemID),
                ("/part/qv_sizingflow/ls", AirFlow_ls),
                ("/part/connection[0]/ductsize/shape/id", rectangular ? 1 : 0),
                ("/part/connection[0]/ductsize/diameter", rectangular ? 0 : Dim1),
                ("/part/connection[0]/ductsize/width", rectangular ? Dim1 : 0),
                ("/part/connection[0]/ductsize/height", Dim2));
        }

        public override void WriteConnectionStubPipeData()
        {
            // A pipe carries only a diameter, taken from Dim1.
            Write(("/part/system/id", SystemID), ("/part/connection[0]/pipesize/diameter", Dim1));
        }

        private void Write(params (string path, object value)[] values)
        {
            foreach (var v in values)
            {
                if (!string.IsNullOrEmpty(Handle))
                {
                    MagiComUtils.GetMagiComUtilsInstance().SetPartAttribute(Handle, v.path, v.value);
                }
            }
        }
    }
}
