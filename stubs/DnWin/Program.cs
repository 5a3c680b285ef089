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

        // Usage: DnWin "acadplugin|version=...|operation_type=new|...|xml_file=<project XML>|project_file=...|ahu_id=..."
        // A new unit gets the airflows and pressure drops of the arguments; an opened unit (ahu_id) is written back as given. Either gets an outline.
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
                    unit = new XElement("ahu", new XAttribute(XNamespace.Xmlns + "xsi", Xsi), new XAttribute(Xsi + "type", "BelviLixAhu"),
                        new XElement("ID", Guid.NewGuid()), properties);
                }
                else
                {
                    unit = units.First(u => (string)u.Element("ID") == values["ahu_id"]);
                }
                // The unit's geometry: a 2000 x 800 outline in a DXF file named like the project file, beside it.
                string dxf = Path.ChangeExtension(xmlFile, ".dxf");
                double[] x = { 0, 2000, 2000, 0, 0 }, y = { 0, 0, 800, 800, 0 };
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
    }
}
