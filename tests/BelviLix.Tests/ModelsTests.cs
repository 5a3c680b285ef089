/*
 * Covers the shared models and helpers: schema validation of product XML, deserialization into the
 * product's own class, the application temp folder, the configurator URL from the registry,
 * cloning of customer data, air flow unit conversion and typed reads of model properties. FanXml,
 * the sample fan, is also the input of the fan import tests in ConnectionTests.
 */
using System;
using System.IO;
using BelviLix.Plugins;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.Converters;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.Plugin_Utils;
using BelviLix.Plugins.Schemas.Xml;
using Microsoft.Win32;
using Xunit;

namespace BelviLix.Tests
{
    [Collection("Registry")]
    public class ModelsTests
    {
        // A fan as the configurator sends it: root "fan", snake_case elements, one selected variant.
        public const string FanXml = @"<?xml version=""1.0"" encoding=""utf-8""?>
<fan>
  <id>F-1</id>
  <class>dFanType</class>
  <manufacturer>Obrevel</manufacturer>
  <device_type>axial</device_type>
  <fan_id>77</fan_id>
  <product_codes><product_code><area>ALL</area><value>AX-400+K</value></product_code></product_codes>
  <variants>
    <variant>
      <id>V-1</id>
      <selected>1</selected>
      <product_codes><product_code><area>FI</area><value>AX-FI</value></product_code><product_code><area>ALL</area><value>AX-400-4+K</value></product_code></product_codes>
      <air_flow>450.5</air_flow>
      <additional_properties><property><item>SYS Item Number</item><value>123</value><visible>true</visible></property></additional_properties>
    </variant>
  </variants>
</fan>";

        [Fact]
        public void FanXmlWithoutVariantsFailsValidationWithAMessage()
        {
            string message = null;
            // Keeps everything up to the variants element and closes the root, giving a fan
            // without variants.
            string xml = FanXml.Substring(0, FanXml.IndexOf("  <variants>")) + "</fan>";
            // The validator reports through the ref message; the test expects false and a message
            // that names the missing element.
            Assert.False(new ProductXmlSchemaValidator().ValidateWithEmbeddedSchemas(xml, ref message));
            Assert.Contains("variants", message);
        }

        [Fact]
        public void StoredProductsReadBackAsTheirOwnClass()
        {
            var beam = new ClimateBeam { ID = "B-1", Class = "CoolingBeamType" };
            beam.Variants.Add(new ClimateBeamVariant { ID = "BV", Selected = "1", CoolingPower = 250 });
            // A round trip through XML; the result must be a ClimateBeam that keeps the
            // variant-only CoolingPower, not the base AirDevice.
            AirDevice read = Utils.DeserializeToProduct(XmlSerializeUtils.SerializeObject(beam));
            Assert.IsType<ClimateBeam>(read);
            Assert.Equal(250, ((ClimateBeamVariant)read.GetSelectedVariant()).CoolingPower);

            // The root element name decides the class: "fan" gives a Fan, while the test expects
            // null for a "pump" root.
            Assert.IsType<Fan>(Utils.DeserializeToProduct(FanXml));
            Assert.Null(Utils.DeserializeToProduct("<pump><id>P</id></pump>"));
        }

        [Fact]
        public void TempPathExistsAndEndsWithASeparator()
        {
            // A unique name makes sure the folder did not exist before, so Directory.Exists shows
            // that the helper created it.
            string path = Utils.GetApplicationTempPath("BelviLixTests" + Guid.NewGuid().ToString("N"));
            Assert.True(Directory.Exists(path));
            Assert.EndsWith(Path.DirectorySeparatorChar.ToString(), path);
            // The non-recursive Delete throws if the folder is not empty, so the test also fails
            // if the helper left files in it.
            Directory.Delete(path);
        }

        [Fact]
        public void ConfiguratorUrlComesFromTheRegistryOrTheFallback()
        {
            CustomerData data = CustomerData.CreateCustomerData("Obrevel", "CalviVel");
            data.PluginRegistryKey = @"SOFTWARE\BelviLixTests\plugin";
            data.ConfiguratorWebAppUrlRegValue = "ConfiguratorUrl";
            // No value exists yet, so the fallback is returned.
            Assert.Equal("https://fallback", data.GetConfiguratorUrl("https://fallback"));
            try
            {
                // This value goes under CurrentUser, not LocalMachine, at the plugin's key; once
                // it is present it wins over the fallback.
                Registry.CurrentUser.CreateSubKey(data.PluginRegistryKey).SetValue("ConfiguratorUrl", "https://registry");
                Assert.Equal("https://registry", data.GetConfiguratorUrl("https://fallback"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\BelviLixTests", false);
            }
        }

        [Fact]
        public void ClonedCustomerDataIsRetargetedWithoutChangingTheOriginal()
        {
            CustomerData original = CustomerData.CreateCustomerData("Obrevel", "CalviVel BelviLix plugin", "CalviVelBelviLixPlugin", "CalviVelBelviLixPluginData", string.Empty);
            original.PlatformSettings = new PlatformSettings { PlatformId = "AutoCAD" };
            original.SchemaNames = new System.Collections.Generic.List<string> { "FanSchema.xsd" };
            // The asserts below need a deep copy: a string, a nested object and a list are changed
            // on the clone only.
            var clone = (CustomerData)ObjectCloneUtils.Clone(original);
            clone.XRecordApplicationName = "ObrevelBelviLixPlugin";
            clone.PlatformSettings.PlatformId = "Revit";
            clone.SchemaNames.Add("CommonSchema.xsd");
            Assert.Equal("CalviVelBelviLixPlugin", original.XRecordApplicationName);
            // IsAutoCad still being true shows PlatformSettings was copied, not shared.
            Assert.True(original.PlatformSettings.IsAutoCad);
            // Single means the added schema name reached only the clone's own list.
            Assert.Single(original.SchemaNames);
            // SessionGuid is copied, so the clone and the original report the same session.
            Assert.Equal(original.SessionGuid, clone.SessionGuid);
        }

        [Fact]
        public void AirflowUnitConversionRoundTrips()
        {
            // 100 L/s is 0.1 m³/s, and 0.1 × 3600 s gives 360 m³/h; the last argument compares to
            // three decimal places.
            Assert.Equal(360f, UnitConverter.LitersPerSecondToTargetUnit(100f, AirFlowUnit.CubicMetersPerHour), 3);
            // The reverse: 360 m³/h back to 100 L/s.
            Assert.Equal(100f, UnitConverter.UnitToLitersPerSecond(360f, AirFlowUnit.CubicMetersPerHour), 3);
        }

        [Fact]
        public void PropertyValuesAreReadInvariantlyWithAFallback()
        {
            var properties = new ModelProperties { new ModelProperty { ID = "AirFlowSupply_ls", Value = "1250.5" } };
            // The stored text "1250.5" must parse with a dot as the decimal point, whatever the
            // current culture.
            Assert.Equal(1250.5, properties.GetPropertyValue<double>("AirFlowSupply_ls"));
            Assert.Equal("1250.5", properties.GetPropertyValue("AirFlowSupply_ls", "0"));
            // An ID that is not in the list gives the fallback.
            Assert.Equal("0", properties.GetPropertyValue("PressureDropSupply_Pa", "0"));
        }
    }
}
