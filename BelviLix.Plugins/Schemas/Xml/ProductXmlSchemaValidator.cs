/*
 * Validates an XML string against all .xsd schemas embedded in this assembly and collects every
 * reported problem into one message.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;

namespace BelviLix.Plugins.Schemas.Xml
{
    public class ProductXmlSchemaValidator
    {
        // Validates the XML against every schema embedded in this assembly. The message collects the errors, one a line.
        public bool ValidateWithEmbeddedSchemas(string xml, ref string message)
        {
            var settings = new XmlReaderSettings { ValidationType = ValidationType.Schema };
            // With this flag, warnings also reach the handler, so they too make the result false.
            settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
            Assembly assembly = typeof(ProductXmlSchemaValidator).Assembly;
            foreach (string name in assembly.GetManifestResourceNames().Where(n => n.EndsWith(".xsd")))
            {
                using (Stream stream = assembly.GetManifestResourceStream(name))
                {
                    settings.Schemas.Add(XmlSchema.Read(stream, null));
                }
            }
            string errors = string.Empty;
            // Because a handler is attached, validation errors are reported here instead of being
            // thrown.
            settings.ValidationEventHandler += (sender, e) => errors += e.Message + "\n";
            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
                {
                    // Reading to the end is what drives validation; the nodes themselves are not
                    // used.
                    while (reader.Read())
                    {
                    }
                }
            }
            catch (XmlException e)
            {
                // Malformed XML stops reading at the first syntax error, and that error is added
                // to any validation messages gathered so far.
                errors += e.Message + "\n";
            }
            message = errors.TrimEnd('\n');
            return errors.Length == 0;
        }
    }
}
