// Stand-in for the GalroTra sizing program DnWin.exe: sizes nothing, writes the asked unit into the project XML file.
using System;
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
        // A new unit gets the airflows and pressure drops of the arguments; an opened unit (ahu_id) is written back as given.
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
                            properties.Add(new XElement("ModelProperty", new XElement("ID", Values[i, 1]), new XElement("Value", value)));
                        }
                    }
                    unit = new XElement("ahu", new XAttribute(XNamespace.Xmlns + "xsi", Xsi), new XAttribute(Xsi + "type", "BelviLixAhu"),
                        new XElement("ID", Guid.NewGuid()), properties);
                }
                else
                {
                    unit = units.First(u => (string)u.Element("ID") == values["ahu_id"]);
                }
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
