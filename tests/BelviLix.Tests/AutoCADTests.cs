/*
 * Runs the AutoCAD device commands against the single drawing and a small temporary project. The
 * static Parts list is filled once, on the class's first use: OpenProject writes the project file,
 * points the environment variable at it, requests the MagiComUtils instance and collects the
 * handles of the drawing's objects. The tests take Parts[0], [1] and [2] to be the duct, the pipe
 * and the beam, in the project's part order. Prompts are answered by replacing AcApp.ReadInput,
 * either from a queue or with a fixed handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BelviLix.Plugins;
using BelviLix.Plugins.AutoCAD.Device;
using BelviLix.Plugins.AutoCAD.Utils;
using BelviLix.Plugins.AutoCAD.Ventilation;
using BelviLix.Plugins.MagiCOM;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.Device;
using BelviLix.Plugins.Models.Ventilation;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BelviLix.Tests
{
    // The drawing and the BelviLix project are one per process, so these tests share them; the customer data too, which
    // the registry collection's tests also create.
    [Collection("Registry")]
    public class AutoCADTests
    {
        private static readonly List<string> Parts = OpenProject();

        private static List<string> OpenProject()
        {
            // The project holds one system, id 5; a duct in system 7; a pipe and a beam that both
            // carry product key V; and the beam's two package parts, "cooling" in system 5 with a
            // cooling value of 500 and "other" in system 9, for which no system is defined.
            string project = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".EPJ");
            File.WriteAllText(project, "<project version=\"20170000\"><system kind=\"Piping\" id=\"5\" type=\"20\" pipetype=\"2\"/>"
                + "<part><attribute path=\"/part/type/define\">EWAPART_DUCT</attribute><attribute path=\"/part/system/id\">7</attribute></part>"
                + "<part><attribute path=\"/part/type/define\">EWAPART_PIPE</attribute><attribute path=\"/part/productkey\">V</attribute></part>"
                + "<part name=\"beam\"><attribute path=\"/part/productkey\">V</attribute><attribute path=\"/part/dptot_sizingflow/pa\">10</attribute>"
                + "<packagepart to=\"cooling\"/><packagepart to=\"other\"/></part><part name=\"cooling\"><attribute path=\"/part/system/id\">5</attribute>"
                + "<attribute path=\"/part/p_cooling/w\">500</attribute></part><part name=\"other\"><attribute path=\"/part/system/id\">9</attribute></part></project>");
            // The variable is set before the instance is requested, so it is in place when the
            // instance is created; the returned instance is not kept.
            Environment.SetEnvironmentVariable(MagiComUtils.ProjectVariable, project);
            MagiComUtils.GetMagiComUtilsInstance();
            return ACADUtils.GetAllObjectHandles();
        }

        private static DeviceProject InsertDevice(ref bool validateSystems, params string[] answers)
        {
            var input = new Queue<string>(answers);
            // Answers are handed out in order; once the queue is empty ReadInput returns null.
            AcApp.ReadInput = () => input.Count > 0 ? input.Dequeue() : null;
            // validateSystems is passed by reference so the tests can see what the command set it
            // to.
            return new AutoCADDevicePluginApplication("Device").CommandInsertDevice(ref validateSystems, new CustomerData { ApplicationName = "Device" });
        }

        [Fact]
        public void DeviceInsertAsksAgainUntilADuctIsPickedAndTakesItsSystem()
        {
            bool validateSystems = false;
            // The pipe is offered first, so the command must refuse it and prompt again; the duct
            // answered next gives system "7" from its part data.
            DeviceProject project = InsertDevice(ref validateSystems, Parts[1], Parts[0]);
            Assert.Equal("7", project.Devices[0].SystemID);
            Assert.True(validateSystems);
        }

        [Fact]
        public void DeviceInsertGoesOnWithoutDuctDataOnEsc()
        {
            bool validateSystems = false;
            // "ESC" ends the pick; the device is still inserted, with no system, and
            // validateSystems is still set.
            DeviceProject project = InsertDevice(ref validateSystems, "ESC");
            Assert.Null(project.Devices[0].SystemID);
            Assert.True(validateSystems);
        }

        [Fact]
        public void InsertedProductIsFoundByAnyVariantKeyAmongTheNewParts()
        {
            // Only variant V matches a product key in the project, and both the pipe and the beam
            // carry that key.
            var device = new AirDevice { Variants = new List<AirDeviceVariant> { new AirDeviceVariant { ID = "W" }, new AirDeviceVariant { ID = "V" } } };
            // The handle strings are hexadecimal, so they are parsed in base 16 before the object
            // ID is looked up.
            ObjectId before = AcApp.DocumentManager.MdiActiveDocument.Database.GetObjectId(false, new Handle(Convert.ToInt64(Parts[1], 16)), 0);
            // Only parts added after the pipe count, so the beam is found and the pipe is not,
            // though it also has key V.
            Assert.Equal(new List<string> { Parts[2] }, new VentilationACADService().GetHandlesOfInsertedProductVariants(before, device));
        }

        [Fact]
        public void ClimateBeamReadBackTakesItsCoolingPowerAndSkipsPartsOfUnknownSystems()
        {
            CustomerData data = CustomerData.CreateCustomerData("Beam", "Beam");
            var beam = new ClimateBeam { Variants = new List<AirDeviceVariant> { new ClimateBeamVariant { ID = "V" } } };
            // Stores the serialized beam in the beam's Xrecord under the customer data's names,
            // where GetAirDevice reads it back.
            XDataUtils.SetXrecord(Parts[2], data.XRecordApplicationName, data.XRecordVariableName, XmlSerializeUtils.SerializeObject(beam));
            // Every prompt answers with the beam's handle.
            AcApp.ReadInput = () => Parts[2];
            var read = (ClimateBeam)new VentilationACADService().GetAirDevice(out _, out _);
            // 500 is the cooling value of the package part in system 5; the part in system 9 has
            // no system in the project and is skipped.
            Assert.Equal(500, ((ClimateBeamVariant)read.Variants[0]).CoolingPower);
        }
    }
}
