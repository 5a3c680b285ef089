// Stand-in for the geometry model (qmodel) reader of the design program BelviLix for AutoCAD: plain XML models whose sizes are expressions of the model parameters.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media.Media3D;
using System.Xml.Linq;

namespace BelviLix.Plugins.QPD
{
    public class ConnectionPort
    {
        public short ID { get; set; }
        public Point3D Position { get; set; }
        public Vector3D Direction { get; set; }
        public Vector3D Normal { get; set; }
        public double Diameter { get; set; }
    }

    // A model: <qmodel><param name="L" value="1000"/>...<box position="x,y,z" size="l,w,h"/>...
    // <port id="1" kind="duct|sewer|..." position="x,y,z" direction="x,y,z" normal="x,y,z" diameter="d"/>...</qmodel>.
    // Each number may be an arithmetic expression of the parameters, e.g. "L/2+CL"; the parameter string ("L=300;CL=1") overrides the defaults.
    public class QmodelService
    {
        private readonly XElement model;
        private readonly Dictionary<string, double> parameters = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        public QmodelService(MemoryStream modelStream, string modelParams)
        {
            model = XDocument.Load(new MemoryStream(modelStream.ToArray())).Root;
            foreach (XElement param in model.Elements("param"))
            {
                parameters[(string)param.Attribute("name")] = double.Parse((string)param.Attribute("value"), CultureInfo.InvariantCulture);
            }
            foreach (string[] pair in (modelParams ?? string.Empty).Split(';').Select(p => p.Split('=')).Where(p => p.Length == 2))
            {
                if (double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    parameters[pair[0].Trim()] = value;
                }
            }
        }

        public QmodelService(ref MemoryStream modelStream, string modelParams) : this(modelStream, modelParams)
        {
        }

        public IEnumerable<ConnectionPort> GetConnectionPorts()
        {
            return Ports(model.Elements("port"));
        }

        public IEnumerable<ConnectionPort> GetConnectionPortsSewer()
        {
            return Ports(model.Elements("port").Where(p => (string)p.Attribute("kind") == "sewer"));
        }

        // Writes the edges of the model's boxes as LINE entities of an ASCII DXF file.
        public void ConvertQmodelToDxf(string dxfPath)
        {
            var dxf = new StringBuilder("0\nSECTION\n2\nENTITIES\n");
            foreach (XElement box in model.Elements("box"))
            {
                double[] origin = Numbers(box, "position"), size = Numbers(box, "size");
                double[][] corners = Enumerable.Range(0, 8).Select(i => new[] { origin[0] + (i & 1) * size[0], origin[1] + (i >> 1 & 1) * size[1], origin[2] + (i >> 2) * size[2] }).ToArray();
                foreach (int a in Enumerable.Range(0, 8))
                {
                    foreach (int b in new[] { a | 1, a | 2, a | 4 }.Where(b => b != a))
                    {
                        dxf.Append(string.Format(CultureInfo.InvariantCulture, "0\nLINE\n8\n0\n10\n{0}\n20\n{1}\n30\n{2}\n11\n{3}\n21\n{4}\n31\n{5}\n",
                            corners[a][0], corners[a][1], corners[a][2], corners[b][0], corners[b][1], corners[b][2]));
                    }
                }
            }
            File.WriteAllText(dxfPath, dxf.Append("0\nENDSEC\n0\nEOF\n").ToString());
        }

        private IEnumerable<ConnectionPort> Ports(IEnumerable<XElement> ports)
        {
            return ports.Select(p =>
            {
                double[] position = Numbers(p, "position"), direction = Numbers(p, "direction"), normal = Numbers(p, "normal");
                return new ConnectionPort
                {
                    ID = (short)p.Attribute("id"),
                    Position = new Point3D(position[0], position[1], position[2]),
                    Direction = new Vector3D(direction[0], direction[1], direction[2]),
                    Normal = new Vector3D(normal[0], normal[1], normal[2]),
                    Diameter = Numbers(p, "diameter")?[0] ?? 0
                };
            }).ToList();
        }

        private double[] Numbers(XElement element, string name)
        {
            return ((string)element.Attribute(name))?.Split(',').Select(Evaluate).ToArray();
        }

        private double Evaluate(string expression)
        {
            string numeric = Regex.Replace(expression, @"[A-Za-z_]\w*", m => parameters.TryGetValue(m.Value, out double value)
                ? "(" + value.ToString("0.###############", CultureInfo.InvariantCulture) + ")" : throw new InvalidDataException("The model has no parameter " + m.Value + "."));
            return Convert.ToDouble(new DataTable().Compute(numeric, null), CultureInfo.InvariantCulture);
        }
    }
}
