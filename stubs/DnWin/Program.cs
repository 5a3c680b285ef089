// Stand-in for the GalroTra sizing program DnWin.exe: sizes nothing, writes the asked unit into the project XML file and its outline beside it.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DnWin
{
    public static class Program
    {
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        // Argument name, unit property.
        private static readonly string[,] Values =
        {
            { "supply_airflow", "AirFlowSupply_ls" }, { "supply_pressure_drop", "PressureDropSupply_Pa" },
            { "extract_airflow", "AirFlowExtract_ls" }, { "extract_pressure_drop", "PressureDropExtract_Pa" },
            { "exhaust_pressure_drop", "PressureDropExhaust_Pa" }, { "outdoor_pressure_drop", "PressureDropOutdoor_Pa" }
        };

        // The unit's outline: a box of this length (x) and width (y).
        private const double Length = 2000, Width = 800;

        // Usage: DnWin "acadplugin|version=...|operation_type=new|...|xml_file=<project XML>|project_file=...|ahu_id=..."
        // A new unit is the sent unit with the airflows and pressure drops of the arguments and its connections on the outline;
        // an opened unit (ahu_id) is written back as given. Either gets an outline.
        // Exit code 0: the file holds the result.
        public static int Main(string[] args)
        {
            try
            {
                var values = string.Join(" ", args).Split('|').Skip(1).Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                    .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.Last()[1]);
                string xmlFile = values["xml_file"];
                XDocument project = XDocument.Load(xmlFile);
                var units = project.Root.Elements().Where(e => e.Name.LocalName.Equals("ahu", StringComparison.OrdinalIgnoreCase)).ToList();
                XElement unit;
                if (values["operation_type"] == "new")
                {
                    var properties = new XElement("Properties");
                    for (int i = 0; i < Values.GetLength(0); i++)
                    {
                        if (values.TryGetValue(Values[i, 0], out string value) && value.Length > 0)
                        {
                            properties.Add(new XElement("ModelProperty", new XElement("ID", Values[i, 1]), new XElement("Value", value), new XElement("Visibility", "true")));
                        }
                    }
                    // The sent unit becomes a unit of the program with a new ID and these properties; its connections (their systems, airflows
                    // and pressure drops kept) stand on the outline's end x = Length, each in the middle of its equal share of the width, facing out.
                    unit = units.First();
                    unit.SetAttributeValue(Xsi + "type", "BelviLixAhu");
                    unit.SetElementValue("ID", Guid.NewGuid());
                    unit.Elements("Properties").Remove();
                    unit.Add(properties);
                    var connections = unit.Elements("Connections").Elements().ToList();
                    for (int i = 0; i < connections.Count; i++)
                    {
                        connections[i].SetAttributeValue(Xsi + "type", "BelviLixAhuConnection");
                        connections[i].Elements().Where(e => e.Name.LocalName.EndsWith("InMainPartCS", StringComparison.Ordinal)).Remove();
                        connections[i].Add(Vector("PositionInMainPartCS", Length, Width * (2 * i + 1) / (2 * connections.Count), 0),
                            Vector("DirectionInMainPartCS", 1, 0, 0), Vector("NormalInMainPartCS", 0, 0, 1));
                    }
                }
                else
                {
                    unit = units.First(u => (string)u.Element("ID") == values["ahu_id"]);
                }
                // The unit's geometry: the outline in a DXF file named like the project file, beside it.
                string dxf = Path.ChangeExtension(xmlFile, ".dxf");
                double[] x = { 0, Length, Length, 0, 0 }, y = { 0, 0, Width, Width, 0 };
                File.WriteAllText(dxf, "0\nSECTION\n2\nENTITIES\n" + string.Concat(Enumerable.Range(0, 4).Select(i =>
                    $"0\nLINE\n8\n0\n10\n{x[i]}\n20\n{y[i]}\n30\n0\n11\n{x[i + 1]}\n21\n{y[i + 1]}\n31\n0\n")) + "0\nENDSEC\n0\nEOF\n");
                unit.SetElementValue("DxfFileName", Path.GetFileName(dxf));
                units.ForEach(u => u.Remove());
                project.Root.Add(unit);
                project.Save(xmlFile);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        // A point or vector as the unit's XML holds it.
        private static XElement Vector(string name, double x, double y, double z)
        {
            return new XElement(name, new XElement("X", x), new XElement("Y", y), new XElement("Z", z));
        }
    }
}
