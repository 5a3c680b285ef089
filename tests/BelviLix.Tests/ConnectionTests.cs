/*
 * Exercises two connection modules: one that starts a dimensioning program found through the
 * registry, and one that imports a fan from the session folder the web UI leaves behind.
 * SessionFolder writes fan.xml and, unless geometry is false, a minimal fan.qmd next to it. It
 * then returns a session.mah path in the same folder for the module to start from. The fan tests
 * compare an import with no program version number against one given 20200100, which decides
 * whether the SYS properties are rewritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelviLix.Plugins.CalviVel.ConnectionModule;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.Obrevel.ConnectionModule;
using Xunit;

namespace BelviLix.Tests
{
    [Collection("Registry")]
    public class ConnectionTests
    {
        // Writes the session folder as the web UI leaves it; the returned path is the download target in it.
        private static string SessionFolder(string xml, bool geometry = true)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "fan.xml"), xml);
            if (geometry)
            {
                File.WriteAllText(Path.Combine(folder, "fan.qmd"), "<qmodel/>");
            }
            return Path.Combine(folder, "session.mah");
        }

        [Fact]
        public void GalroTraLooksForDnWinInTheFolderOfTheRegistry()
        {
            const string key = @"SOFTWARE\BelviLixTests\GalroTra";
            // The folder never exists and ends in a separator, so the expected file name is the
            // plain concatenation of the folder and "DnWin.exe".
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            // The value goes under the "Any Version" subkey while the customer data names only its
            // parent, so the module must look below that key itself.
            PluginManagerTests.SetRegistryValue(key + @"\Any Version", "LastInstalledVersionFolder", folder);
            try
            {
                var customerData = new CustomerData { RegistryFolder = @"HKEY_LOCAL_MACHINE\" + key, ApplicationName = "GalroTraTests" };
                // Opening must fail with FileNotFoundException because nothing exists in the
                // folder from the registry; retVal is not checked.
                var e = Assert.Throws<FileNotFoundException>(() => new GalroTraConnectorModule("GalroTra", new List<Type>(), false).OpenDimensioningSoftware(new AhuProject(), customerData, ConnectionMode.New, out bool? retVal));
                Assert.Equal(folder + "DnWin.exe", e.FileName);
            }
            finally
            {
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\BelviLixTests", false);
            }
        }

        [Fact]
        public void AxialFanImportTakesTheFamilyProductCodeDeviceTypeAndGeometry()
        {
            // The two-argument constructor passes no program version.
            var fan = (Fan)new ObrevelConnectionModule(new CustomerData(), null).StartImportAirDeviceOperation(SessionFolder(ModelsTests.FanXml));

            // Of the three codes FanXml holds on the fan and its variant, only this one is
            // expected.
            Assert.Equal(new[] { "AX +K" }, fan.ProductCodes.Select(p => p.Value));
            Assert.Equal("axial", fan.DeviceType);
            // The geometry is kept as the Base64 of the fan.qmd file's UTF-8 bytes.
            Assert.Equal(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("<qmodel/>")), fan.GeometryModelBase64Encoded);
            Assert.Equal(ModelsTests.FanXml, fan.OriginalData);
            // Without a BelviLix version the SYS properties stay as they came.
            Assert.Equal("SYS Item Number", fan.GetSelectedVariant().AdditionalProperties.Single().Item);
        }

        [Theory]
        [InlineData("MOUNTING_BRACKET_400 steel\\nSAFETY_GRILLE_400\\nFLEXIBLE_CONNECTION_400\\n", "MOUNTING_BRACKET_400, SAFETY_GRILLE_400", "FLEXIBLE_CONNECTION_400")]
        // The last entry without a separator after it, whose text also stands in an earlier entry.
        [InlineData("FAN_GUARD\\nGRILLE_400_FRONT\\nMOUNTING_BRACKET_400\\nGRILLE_400", "FAN_GUARD, GRILLE_400_FRONT, MOUNTING_BRACKET_400", "GRILLE_400")]
        public void AxialFanImportWithABelviLixVersionTurnsSysPropertiesIntoDescriptionAndAccessoryLines(string accessoryList, string line1, string line2)
        {
            // In this C# string "\\n" is a backslash followed by n, so the list reaches the XML
            // with those two characters as separators, not line breaks.
            string accessories = $"<property><item>SYS Accessories</item><value>{accessoryList}</value></property>"
                + "<property><item>SYS Weight</item><value>12</value></property>";
            // Inserts both properties into the variant's additional_properties, after the existing
            // SYS Item Number.
            string xml = ModelsTests.FanXml.Replace("</additional_properties>", accessories + "</additional_properties>");

            var fan = (Fan)new ObrevelConnectionModule(new CustomerData(), null, 20200100).StartImportAirDeviceOperation(SessionFolder(xml));

            // The item number leaves the property list and becomes the description, without its
            // "SYS " prefix.
            Assert.Equal("Item Number : 123", fan.FanDescription);
            // Weight stays a property without its prefix, and the accessories become two lines
            // with an empty item; in the first case the word after a space ("steel") does not
            // survive.
            Assert.Equal(new[] { "Weight=12", "=" + line1, "=" + line2 },
                fan.GetSelectedVariant().AdditionalProperties.Select(p => p.Item + "=" + p.Value));
        }

        [Theory]
        [InlineData("<ahu><id>A1</id></ahu>", true, "not a fan")]
        [InlineData(null, false, "did not receive geometry model")]
        public void AxialFanImportFailsOnAFileThatIsNoFanOrWithoutGeometry(string xml, bool geometry, string message)
        {
            var module = new ObrevelConnectionModule(new CustomerData(), null, 20200100);

            // Assert.Throws<Exception> passes only for exactly Exception, not a subclass; the case
            // with a null xml writes FanXml itself but leaves fan.qmd out.
            var e = Assert.Throws<Exception>(() => module.StartImportAirDeviceOperation(SessionFolder(xml ?? ModelsTests.FanXml, geometry)));
            Assert.Contains(message, e.Message);
        }
    }
}
